/*
 * Request body holding one payload string for server activation.
 */
namespace Landedex.Models
{
    public class LandeDexServerActivationRequest
    {
        public string Payload { get; set; }
    }
}
