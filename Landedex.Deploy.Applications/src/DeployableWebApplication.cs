/*
 * Holds the settings for deploying a web site: site, application pool and application names and
 * paths, protocol, certificate, SNI, port, IP and host name, and options for removing or skipping
 * files, directories and ACLs. Every value, including Port and the yes/no style options, is a
 * plain string, so nothing here checks a range or a format.
 */
namespace Landedex.Deploy.Applications
{
    public class DeployableWebApplication : DeployableApplication
    {
        public string Deploy_Website { get; set; }

        public string Site_Id { get; set; }

        public string Site_Name { get; set; }

        public string AppPool_Name { get; set; }

        public string AspNet_Core { get; set; }

        public string Application_Name { get; set; }

        public string Application_Path { get; set; }

        public string Protocol { get; set; }

        public string Certificate { get; set; }

        public string Sni { get; set; }

        public string Port { get; set; }

        public string IP { get; set; }

        public string HostName { get; set; }

        public string Write_Access { get; set; }

        public string Remove_Files { get; set; }

        public string App_offline { get; set; }

        public string Skip_Files { get; set; }

        public string Skip_Dirs { get; set; }

        public string Skip_Acl { get; set; }

        public string Do_Not_Use_Checksum { get; set; }
    }
}
