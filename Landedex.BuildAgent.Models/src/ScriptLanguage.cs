/*
 * Short codes for script languages; PowerShell is "ps" and Bash is "sh".
 */
namespace Landedex.BuildAgent.Models
{
    public class ScriptLanguage
    {
        public const string Cmd = "cmd";
        public const string PowerShell = "ps";
        public const string PowerShellCore = "pwsh";
        public const string Bash = "sh";
    }
}
