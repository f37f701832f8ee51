/*
 * Adds the database deployment setting and connection string, both as strings.
 */
namespace Landedex.Deploy.Applications
{
    public class DeployableSqlDatabase : DeployableApplication
    {
        public string Deploy_Database { get; set; }

        public string Connection_String { get; set; }
    }
}
