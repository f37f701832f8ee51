/*
 * Holds the settings for deploying a desktop application or a Windows service. These cover the
 * service executable, name, display name and account, file removal and skip lists, and whether to
 * start it, all as strings.
 */
namespace Landedex.Deploy.Applications
{
    public class DeployableWindowsApplication : DeployableApplication
    {
        public string Deploy_App { get; set; }

        public string Deploy_Service { get; set; }

        public string Service_Executable { get; set; }

        public string Service_Name { get; set; }

        public string Service_Display_Name { get; set; }

        public string Service_Username { get; set; }

        public string Service_Password { get; set; }

        public string Remove_Files { get; set; }

        public string Skip_Files { get; set; }

        public string Skip_Dirs { get; set; }

        public string Do_Not_Start { get; set; }
    }
}
