/*
 * Wraps a group name, which the constructor stores in G.
 */
namespace Landedex.Models
{
    public class ConsoleNewGroupCommand
    {
        public string G { get; set; }

        public ConsoleNewGroupCommand(string groupName)
        {
            this.G = groupName;
        }
    }
}
