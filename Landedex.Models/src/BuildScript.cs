/*
 * Holds one build script as a language code plus script text, and lists the four short language
 * codes, such as "ps" and "pwsh", as constants.
 */
namespace Landedex.Models
{
    public partial class BuildScript
    {
        public string Language { get; set; }

        public string Script { get; set; }
    
        public BuildScript() {}
    }

    /// <summary>
    /// All script languages supported by landedex.yml
    /// </summary>
    public partial class ScriptLanguage
    {
        public const string Cmd = "cmd";

        public const string PowerShell = "ps";

        public const string PowerShellCore = "pwsh";

        public const string Bash = "sh";
    }
}
