namespace Landedex.Services
{
    /// <summary>
    /// Values of the "Type" property of build manager queue messages.
    /// </summary>
    public static class QueueMessageType
    {
        public const string BuildCloudStatusChanged = "BuildCloudStatusChanged";
    }
}
