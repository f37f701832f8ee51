/*
 * One console write command, held as five short-named properties, two of them nullable integers.
 */
namespace Landedex.BuildAgent.Models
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
