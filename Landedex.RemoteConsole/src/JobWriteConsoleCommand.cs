/*
 * Plain data holder with no logic: one integer, two strings and two nullable integers.
 */
namespace Landedex.RemoteConsole
{
    public class JobWriteConsoleCommand
    {
        public int I { get; set; }

        public string T { get; set; }

        public string Dt { get; set; }

        public int? Bg { get; set; }

        public int? Fg { get; set; }
    }
}
