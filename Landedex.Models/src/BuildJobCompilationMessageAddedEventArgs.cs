/*
 * Pairs a job identifier with one compilation message raised for it.
 */
namespace Landedex.Models
{
    public class BuildJobCompilationMessageAddedEventArgs
    {
        public string JobId { get; set; }

        public BuildJobCompilationMessageModel Message { get; set; }
    }
}
