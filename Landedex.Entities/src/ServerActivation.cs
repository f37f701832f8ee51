/*
 * Records one server activation with the client's IP, operating system and creation time.
 */
using System;

namespace Landedex.Entities
{
    public class ServerActivation
    {
        public int ServerActivationId { get; set; }

        public string ClientIP { get; set; }

        public string OperatingSystem { get; set; }

        public DateTimeOffset Created { get; set; }
    }
}
