/*
 * Pairs an EventLogSource with an identifier typed as object, so callers must know which
 * identifier type each source uses.
 */
namespace Landedex.Models
{
    public class AddSource
    {
        public EventLogSource Source { get; set; }
        public object SourceId { get; set; }
    }
}
