/*
 * Holds one site binding's parts as strings and renders them either as binding-information text
 * for its protocol or as a readable summary line.
 */
namespace Landedex.Deploy.Applications
{
    public class WebsiteBinding
    {
        public string Protocol { get; set; }

        public string Hostname { get; set; }

        public string Port { get; set; }

        public string IP { get; set; }

        public string Certificate { get; set; }

        /// <summary>
        /// A blank IP becomes "*". net.tcp gives "port:ip" with port 808 by default, net.pipe gives
        /// just the IP, and any other protocol gives "ip:port:host" with port 80; for example, http
        /// with only Port "8080" set yields "*:8080:".
        /// </summary>
        public string GetBindingInformation()
        {
            if (Protocol == "net.tcp")
            {
                return string.Format("{0}:{1}", !string.IsNullOrEmpty(Port) ? Port : "808", !string.IsNullOrEmpty(IP) ? IP : "*");
            }
            else if (Protocol == "net.pipe")
            {
                return string.Format("{0}", !string.IsNullOrEmpty(IP) ? IP : "*");
            }
            else
            {
                return string.Format("{0}:{1}:{2}", !string.IsNullOrEmpty(IP) ? IP : "*", !string.IsNullOrEmpty(Port) ? Port : "80", !string.IsNullOrEmpty(Hostname) ? Hostname : "");
            }
        }

        /// <summary>
        /// Uses the ip:port:host order with port 80 by default whatever the protocol, and appends
        /// ", cert=..." only when a certificate is set.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}:{2}:{3}{4}", Protocol, !string.IsNullOrEmpty(IP) ? IP : "*", !string.IsNullOrEmpty(Port) ? Port : "80", !string.IsNullOrEmpty(Hostname) ? Hostname : "", !string.IsNullOrEmpty(Certificate) ? string.Format(", cert={0}", Certificate) : "");
        }
    }
}
