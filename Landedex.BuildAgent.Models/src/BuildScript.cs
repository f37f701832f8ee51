/*
 * Holds a script's language code, its text and a separate text for display.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildScript
    {
        public string Language { get; set; }
        public string Script { get; set; }
        public string DisplayScript { get; set; } 
    }
}
