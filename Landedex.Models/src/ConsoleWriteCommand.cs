/*
 * Carries a string T and two optional integers, Fg and Bg.
 */
namespace Landedex.Models
{
    public class ConsoleWriteCommand
    {
        public string T { get; set; }
        public int? Fg { get; set; }
        public int? Bg { get; set; }
    }
}
