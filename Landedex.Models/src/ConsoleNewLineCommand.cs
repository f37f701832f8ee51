/*
 * The parameterless constructor sets L to 1 on every new instance.
 */
namespace Landedex.Models
{
    public class ConsoleNewLineCommand
    {
        public int L { get; set; }

        public ConsoleNewLineCommand()
        {
            this.L = 1;
        }
    }
}
