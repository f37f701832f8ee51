/*
 * A WebClient whose requests each get this instance's Timeout value, in milliseconds.
 */
using System;
using System.Net;

namespace Landedex.Utilities
{
    public class WebUploadClient : WebClient
    {
        public int Timeout { get; set; }

        /// <summary>
        /// The looked-up value is multiplied by 1000, turning seconds into milliseconds; 600 gives
        /// 600000.
        /// </summary>
        public WebUploadClient()
            : this(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_ARTIFACT_UPLOAD_TIMEOUT", 600) * 1000)
        {
        }

        public WebUploadClient(int timeout)
        {
            Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // The timeout is set only when the base call returned a request.
            if (request != null)
            {
                request.Timeout = Timeout;
            }

            return request;
        }
    }
}
