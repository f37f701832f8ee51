// Stand-in for Microsoft.Web.Administration (IIS configuration), a Windows host program that is not
// served here. It keeps IIS's sites and application pools in applicationHost.json in the folder that
// the LANDEDEX_IIS_CONFIG_DIR environment variable names (default: <temp>/landedex-iis). A
// ServerManager reads the file when created; CommitChanges writes it; a pool's Start/Stop is written
// at once, as IIS applies it at once. Only the members Landedex calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped }

    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public class ServerManager : IDisposable
    {
        public static string ConfigPath => Path.Combine(
            Environment.GetEnvironmentVariable("LANDEDEX_IIS_CONFIG_DIR") ?? Path.Combine(Path.GetTempPath(), "landedex-iis"), "applicationHost.json");

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        public SiteCollection Sites { get; } = new SiteCollection();

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public ServerManager()
        {
            if (File.Exists(ConfigPath))
            {
                JsonConvert.PopulateObject(File.ReadAllText(ConfigPath), this, JsonSettings);
            }
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(this, JsonSettings));
        }

        public void Dispose()
        {
        }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name] => this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            var site = new Site { Name = name, Id = Count == 0 ? 1 : this.Max(s => s.Id) + 1 };
            site.Bindings.Add(bindingInformation, bindingProtocol);
            site.Applications.Add("/", physicalPath);
            Add(site);
            return site;
        }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            var site = Add(name, "https", bindingInformation, physicalPath);
            site.Bindings[0].CertificateHash = certificateHash;
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; }

        public long Id { get; set; }

        public BindingCollection Bindings { get; } = new BindingCollection();

        public ApplicationCollection Applications { get; } = new ApplicationCollection();
    }

    public class BindingCollection : List<Binding>
    {
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding { BindingInformation = bindingInformation, Protocol = bindingProtocol };
            Add(binding);
            return binding;
        }

        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            var binding = Add(bindingInformation, "https");
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStoreName;
            return binding;
        }
    }

    public class Binding
    {
        public string Protocol { get; set; }

        public string BindingInformation { get; set; }

        public byte[] CertificateHash { get; set; }

        public string CertificateStoreName { get; set; }
    }

    public class ApplicationCollection : List<Application>
    {
        public Application this[string path] => this.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));

        public Application Add(string path, string physicalPath)
        {
            var application = new Application { Path = path, ApplicationPoolName = "DefaultAppPool", EnabledProtocols = "http" };
            application.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            Add(application);
            return application;
        }
    }

    public class Application
    {
        public string Path { get; set; }

        public string ApplicationPoolName { get; set; }

        public string EnabledProtocols { get; set; }

        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name, ManagedRuntimeVersion = "v4.0", State = ObjectState.Started };
            Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }

        public string ManagedRuntimeVersion { get; set; }

        public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();

        /// <summary>
        /// This has a setter here so the JSON file can fill and restore it. In
        /// Microsoft.Web.Administration, State has no setter and is read from the running IIS
        /// service.
        /// </summary>
        public ObjectState State { get; set; }

        public ObjectState Start()
        {
            return SetState(ObjectState.Started);
        }

        public ObjectState Stop()
        {
            return SetState(ObjectState.Stopped);
        }

        private ObjectState SetState(ObjectState state)
        {
            State = state;
            using (var serverManager = new ServerManager())
            {
                var pool = serverManager.ApplicationPools[Name];
                if (pool != null)
                {
                    pool.State = state;
                    serverManager.CommitChanges();
                }
            }
            return state;
        }
    }

    public class ApplicationPoolProcessModel
    {
        /// <summary>
        /// A new pool keeps LocalSystem here, the enum's first member. IIS gives new application
        /// pools ApplicationPoolIdentity unless its defaults say otherwise.
        /// </summary>
        public ProcessModelIdentityType IdentityType { get; set; }

        public string UserName { get; set; }
    }
}
