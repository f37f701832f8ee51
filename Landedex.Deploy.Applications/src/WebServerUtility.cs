/*
 * Creates or updates IIS websites, child web applications, application pools and bindings through
 * Microsoft.Web.Administration, and grants folder ACLs to the pool identities. SetupWebsite does
 * all the IIS work on one ServerManager. It either reconciles an existing site found by name or
 * creates a new one, and it commits only when something changed. Along the way
 * AddFolderPermissions finds or creates each pool it names and records a permission request, but
 * it writes no ACL. The caller passes that list to UpdateSiteFolderPermissions after SetupWebsite
 * returns, because a pool staged in SetupWebsite exists in IIS only after CommitChanges.
 */
using Landedex.Deploy;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Landedex.Deploy.Applications
{
    /// <summary>
    /// Stateless static helpers; each public method opens and disposes its own ServerManager, so no
    /// IIS state is shared between calls.
    /// </summary>
    public class WebServerUtility
    {
        /// <summary>
        /// Assembly-qualified name of the SslFlags enum, resolved at run time with Type.GetType so
        /// the code still loads where the enum is absent; in that case Type.GetType returns null
        /// and every HTTPS binding falls back to the Add overloads without SSL flags.
        /// </summary>
        private const string SSL_FLAGS_TYPE_NAME = "Microsoft.Web.Administration.SslFlags, " +
                                                   "Microsoft.Web.Administration, Version=7.0.0.0, " +
                                                   "Culture=neutral, " +
                                                   "PublicKeyToken=31bf3856ad364e35";

        /// <summary>
        /// Returns true only when the site had to be created. appPoolName and applicationPath come
        /// back as the values actually in effect, read from IIS for an existing site, and
        /// setFolderPermissions holds the ACL requests to hand to UpdateSiteFolderPermissions.
        /// </summary>
        public static bool SetupWebsite( IDeploymentConsole console, string newSitePath, bool overrideSitePath, bool modifyAccess,
                                         string siteId, string siteName, string applicationName, string virtualDirPath,
                                         string specifiedAppPoolName, WebsiteBinding[] bindings, bool enableAspNetCore,
                                         out string appPoolName, out string applicationPath, out List<SetFolderPermission> setFolderPermissions )
        {
            applicationPath = newSitePath;

            // Example: with specifiedAppPoolName null and siteName "Shop", the pool is named
            // "Shop"; an existing site overwrites this default below.
            appPoolName = !string.IsNullOrEmpty( specifiedAppPoolName ) ? specifiedAppPoolName : siteName;

            setFolderPermissions = new List<SetFolderPermission>();

            var newSite = false;
            var updated = false;

            // When the type can't be loaded, sslFlagsType stays null and both flag values stay
            // null, which the reflective lookups below rely on to fail and choose the fallback.
            var sslFlagsType = Type.GetType( SSL_FLAGS_TYPE_NAME );
            object sslFlagsNoneValue = null;
            object sslFlagsSniValue = null;
            if (sslFlagsType != null)
            {
                var sslFlagsFields = sslFlagsType.GetFields(BindingFlags.Static | BindingFlags.Public);
                // Single throws if the enum has no field of that name; the argument to GetValue is
                // ignored because the fields are static.
                sslFlagsNoneValue = sslFlagsFields.Single(m => m.Name == "None").GetValue(sslFlagsType);
                sslFlagsSniValue = sslFlagsFields.Single(m => m.Name == "Sni").GetValue(sslFlagsType);
            }

            // Every change below is staged on this ServerManager and reaches IIS only through
            // CommitChanges at the end, so an exception before that point leaves IIS untouched.
            using ( var serverManager = new ServerManager() )
            {
                var site = serverManager.Sites[siteName];
                if ( site != null )
                {
                    // An existing site wins over the arguments: its root pool and physical path
                    // replace the defaults, and newSitePath is used only when overrideSitePath
                    // asks for it.
                    appPoolName = site.Applications["/"].ApplicationPoolName;

                    applicationPath = site.Applications["/"].VirtualDirectories[0].PhysicalPath;
                    ConsoleWriteLine( console, "Website '{0}' already exists with '{1}' app pool and root directory at '{2}'", siteName, appPoolName, applicationPath );

                    // The root pool is switched only when no child application is requested; with
                    // applicationName set, the specified pool is applied to the child application
                    // instead.
                    if ( !string.IsNullOrEmpty( specifiedAppPoolName ) && specifiedAppPoolName != appPoolName 
                         && string.IsNullOrEmpty( applicationName ) )
                    {
                        ConsoleWriteLine( console, "Updating website '{0}' application pool from '{1}' to '{2}'", siteName, appPoolName, specifiedAppPoolName );
                        appPoolName = specifiedAppPoolName;
                        site.Applications["/"].ApplicationPoolName = appPoolName;

                        // Besides recording the ACL request, this finds or creates the new pool,
                        // so the site never points at a pool missing from the configuration.
                        AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );

                        updated = true;
                    }

                    // The comparison ignores case, so "C:\Sites\Shop" and "c:\sites\shop" count as
                    // the same root and cause no update.
                    if ( overrideSitePath && !newSitePath.Equals( applicationPath, StringComparison.OrdinalIgnoreCase ) )
                    {
                        ConsoleWriteLine( console, "Updating website root directory to '{0}'", newSitePath );
                        if ( !Directory.Exists( newSitePath ) )
                        {
                            ConsoleWriteLine( console, "Creating website root directory '{0}'", newSitePath );
                            Directory.CreateDirectory( newSitePath );

                            // Permissions are recorded here only for a folder that was just
                            // created; an existing folder is covered by the check below, but only
                            // when nothing has been recorded yet.
                            AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, newSitePath, setFolderPermissions, serverManager );
                        }

                        site.Applications["/"].VirtualDirectories[0].PhysicalPath = newSitePath;
                        applicationPath = newSitePath;

                        updated = true;
                    }

                    // Ensures at least one permission request for the root on each pass over an
                    // existing site, so the ACLs are reapplied even when nothing in IIS changes.
                    if ( !setFolderPermissions.Any() )
                    {
                        AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );
                    }

                    if ( !string.IsNullOrEmpty( applicationName ) )
                    {
                        // Child applications are keyed by a leading slash, e.g. "/api"; the
                        // indexer gives null when none exists.
                        var childApplication = site.Applications["/" + applicationName];
                        if ( childApplication == null )
                        {
                            if ( !string.IsNullOrEmpty( virtualDirPath ) )
                            {
                                applicationPath = virtualDirPath;
                            }
                            else
                            {
                                // Example: root "C:\Sites\Shop" with applicationName "api" gives
                                // "C:\Sites\Shop\api"; virtualDirPath, when given, replaces this
                                // derivation entirely.
                                applicationPath = Path.Combine( applicationPath, applicationName );
                            }
                            // Without a specified pool the child shares the root pool read from
                            // the site above.
                            if ( !string.IsNullOrEmpty( specifiedAppPoolName ) )
                            {
                                appPoolName = specifiedAppPoolName;
                            }

                            ConsoleWriteLine( console, "Creating web application '{0}/{1}' with '{2}' app pool and root directory at '{3}'", siteName, applicationName, appPoolName, applicationPath );
                            // The application is registered in the staged configuration before its
                            // folder exists; the folder is created on disk at once, while the IIS
                            // entry waits for CommitChanges.
                            childApplication = site.Applications.Add( "/" + applicationName, applicationPath );
                            childApplication.ApplicationPoolName = appPoolName;

                            if ( !Directory.Exists( applicationPath ) )
                            {
                                ConsoleWriteLine( console, "Creating web application root directory '{0}'", applicationPath );
                                Directory.CreateDirectory( applicationPath );
                            }

                            AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );

                            updated = true;
                        }
                        else
                        {
                            // An existing child's own pool and path replace the values taken from
                            // the root, and only virtualDirPath or specifiedAppPoolName can change
                            // them.
                            appPoolName = childApplication.ApplicationPoolName;

                            applicationPath = childApplication.VirtualDirectories[0].PhysicalPath;
                            ConsoleWriteLine( console, "Web application '{0}/{1}' already exists with '{2}' app pool and root directory at '{3}'", siteName, applicationName, appPoolName, applicationPath );

                            if ( !string.IsNullOrEmpty( virtualDirPath ) && !virtualDirPath.Equals( applicationPath, StringComparison.OrdinalIgnoreCase ) )
                            {
                                applicationPath = virtualDirPath;

                                if ( !Directory.Exists( applicationPath ) )
                                {
                                    ConsoleWriteLine( console, "Creating web application root directory '{0}'", applicationPath );
                                    Directory.CreateDirectory( applicationPath );
                                }

                                ConsoleWriteLine( console, "Updating web application '{0}/{1}' root directory to '{2}'", siteName, applicationName, applicationPath );
                                childApplication.VirtualDirectories[0].PhysicalPath = applicationPath;
                                updated = true;
                            }

                            if ( !string.IsNullOrEmpty( specifiedAppPoolName ) && specifiedAppPoolName != appPoolName )
                            {
                                ConsoleWriteLine( console, "Updating web application '{0}/{1}' app pool from '{2}' to '{3}'", siteName, applicationName, appPoolName, specifiedAppPoolName );
                                appPoolName = specifiedAppPoolName;
                                childApplication.ApplicationPoolName = appPoolName;
                                updated = true;
                            }

                            ConsoleWriteLine( console, "Updating web application '{0}/{1}' root directory permissions", siteName, applicationName );
                            // A permission request for the child folder is recorded on every run,
                            // whether or not its settings changed.
                            AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );
                        }

                        if ( bindings != null && bindings.Length > 0 )
                        {
                            // The child gets the same enabled-protocols string as the root
                            // application, derived from the full binding list.
                            childApplication.EnabledProtocols = GetEnabledProtocols( bindings );
                            updated = true;
                        }
                    }

                    if ( bindings != null && bindings.Length > 0 )
                    {
                        ConsoleWriteLine( console, "Updating website bindings to:" );
                        PrintBindings( console, bindings );

                        // Bindings are replaced wholesale, not merged: any current binding missing
                        // from the array is dropped once changes commit.
                        site.Bindings.Clear();

                        foreach ( var binding in bindings )
                        {
                            if ( binding.Protocol == "https" )
                            {
                                string storeName;
                                // Throws when the certificate is in neither store; since the
                                // bindings were cleared only in the staged configuration, nothing
                                // reaches IIS.
                                var certHash = FindCertificateHashAllStores( binding.Certificate, out storeName );

                                MethodInfo mi = null;
                                try
                                {
                                    // When sslFlagsType is null the types array holds a null,
                                    // GetMethod throws, and the catch leaves mi null so the plain
                                    // overload is used.
                                    mi = typeof(BindingCollection).GetMethod("Add", new[] { typeof(string), typeof(byte[]), typeof(string), sslFlagsType });
                                }
                                catch
                                {
                                    // ignored, method not found
                                }

                                // An HTTPS binding with a host name gets the Sni flag, and one
                                // without a host name gets None.
                                if (mi != null)
                                {
                                    // IIS 8.0+ SSL/SNI binding
                                    mi.Invoke(site.Bindings,
                                        new[] { binding.GetBindingInformation(), certHash, storeName, string.IsNullOrEmpty(binding.Hostname) ? sslFlagsNoneValue : sslFlagsSniValue });
                                }
                                else
                                {
                                    // Overload taking binding information, certificate hash and
                                    // store name, without SSL flags.
                                    site.Bindings.Add(binding.GetBindingInformation(), certHash, storeName);
                                }
                            }
                            else
                            {
                                // Non-HTTPS bindings pass their protocol string straight through
                                // as the binding protocol.
                                site.Bindings.Add( binding.GetBindingInformation(), binding.Protocol );
                            }
                        }

                        // Example: bindings https and net.tcp give "http,net.tcp" for the root
                        // application.
                        site.Applications["/"].EnabledProtocols = GetEnabledProtocols( bindings );

                        updated = true;
                    }

                    // Each path above has already called AddFolderPermissions with the current
                    // appPoolName, which finds or creates the pool, so this lookup has a pool to
                    // compare against.
                    if ( UpdateAppPoolManagedRuntimeVersion(serverManager, appPoolName, enableAspNetCore) )
                    {
                        ConsoleWriteLine( console, "Updating .NET CLR version for application pool '{0}' to {1}", appPoolName, enableAspNetCore ? "`No Managed Code` (ASP.NET Core requirement)" : "`v4.0`" );
                        updated = true;
                    }
                }
                else
                {
                    // New-site branch: the site is created from the first binding, the remaining
                    // bindings are added afterwards, and the change is always committed.
                    ConsoleWriteLine( console, "New website '{0}' with '{1}' app pool will be created with the root at '{2}'", siteName, appPoolName, applicationPath );
                    newSite = true;

                    if ( !Directory.Exists( applicationPath ) )
                    {
                        ConsoleWriteLine( console, "Creating website root directory '{0}'", applicationPath );
                        Directory.CreateDirectory( applicationPath );
                    }

                    // Creates or finds the pool before the site is added, so the assignment to the
                    // root application below names a pool present in the configuration.
                    AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );

                    // Default used when no bindings are given: HTTP on every address, port 80,
                    // with no host name.
                    var bindingInformation = "*:80:";
                    var protocol = "http";
                    if ( bindings != null && bindings.Length > 0 )
                    {
                        bindingInformation = bindings[0].GetBindingInformation();
                        protocol = bindings[0].Protocol;
                    }
                    // Only the first binding decides which SiteCollection.Add overload creates the
                    // site; the default is HTTP, so bindings[0] is never read here when the array
                    // is empty.
                    if ( protocol == "https" )
                    {
                        string storeName;
                        var certHash = FindCertificateHashAllStores( bindings[0].Certificate, out storeName );

                        MethodInfo mi = null;
                        try
                        {
                            // Overload that also takes SSL flags; the same null-type handling as
                            // for bindings sends this to the fallback when the enum isn't
                            // available.
                            mi = typeof(SiteCollection).GetMethod("Add", new[] { typeof(string), typeof(string), typeof(string), typeof(byte[]), typeof(string), sslFlagsType });
                        }
                        catch
                        {
                            // ignored, method not found
                        }

                        if (mi != null)
                        {
                            // IIS 8.0+ SSL/SNI binding
                            site = (Site) mi.Invoke(serverManager.Sites, new object[] { siteName, bindingInformation, applicationPath, certHash, storeName,
                                                                             string.IsNullOrEmpty( bindings[0].Hostname ) ? sslFlagsNoneValue : sslFlagsSniValue } );
                        }
                        else
                        {
                            // Fallback overload taking only the certificate hash.
                            site = serverManager.Sites.Add( siteName, bindingInformation, applicationPath, certHash );
                        }
                    }
                    else
                    {
                        // Argument order here is name, protocol, binding information, physical
                        // path, unlike the HTTPS overloads.
                        site = serverManager.Sites.Add( siteName, protocol, bindingInformation, applicationPath );
                    }
                    // Set explicitly so the new site's root application uses appPoolName rather
                    // than a default pool.
                    site.Applications["/"].ApplicationPoolName = appPoolName;

                    // Starts at index 1 because bindings[0] was already used to create the site.
                    if ( bindings != null && bindings.Length > 1 )
                    {
                        // add remaining bindings
                        for ( var idx = 1; idx < bindings.Length; idx++ )
                        {
                            if ( bindings[idx].Protocol == "https" )
                            {
                                var binding = bindings[idx];

                                string storeName;
                                var certHash = FindCertificateHashAllStores( binding.Certificate, out storeName );

                                MethodInfo mi = null;
                                try
                                {
                                    mi = typeof(BindingCollection).GetMethod("Add", new[] { typeof(string), typeof(byte[]), typeof(string), sslFlagsType });
                                }
                                catch
                                {
                                    // ignored, method not found
                                }

                                if (mi != null)
                                {
                                    // IIS 8.0+ SSL/SNI binding
                                    mi.Invoke(site.Bindings,
                                        new[] { binding.GetBindingInformation(), certHash, storeName, string.IsNullOrEmpty(binding.Hostname) ? sslFlagsNoneValue : sslFlagsSniValue });
                                }
                                else
                                {
                                    site.Bindings.Add(binding.GetBindingInformation(), certHash, storeName);
                                }
                            }
                            else
                            {
                                site.Bindings.Add( bindings[idx].GetBindingInformation(),
                                                   bindings[idx].Protocol );
                            }
                        }
                    }

                    if ( bindings != null && bindings.Length > 0 )
                    {
                        site.Applications["/"].EnabledProtocols = GetEnabledProtocols( bindings );
                    }

                    ConsoleWriteLine( console, "Created new website '{0}' with bindings:", siteName );
                    // PrintBindings writes nothing for a null array, so the default port-80
                    // binding isn't listed.
                    PrintBindings( console, bindings );

                    // A child application on a new site uses the same pool as the root, since
                    // appPoolName already reflects specifiedAppPoolName.
                    if ( !string.IsNullOrEmpty( applicationName ) )
                    {
                        if ( !string.IsNullOrEmpty( virtualDirPath ) )
                        {
                            applicationPath = virtualDirPath;
                        }
                        else
                        {
                            applicationPath = Path.Combine( applicationPath, applicationName );
                        }

                        ConsoleWriteLine( console, "Creating web application '{0}/{1}' with '{2}' app pool and root directory at '{3}'", siteName, applicationName, appPoolName, applicationPath );
                        // Example: applicationName "api" is registered as "/api" under the site
                        // just created.
                        var childApplication = site.Applications.Add( "/" + applicationName, applicationPath );
                        childApplication.ApplicationPoolName = appPoolName;

                        if ( !Directory.Exists( applicationPath ) )
                        {
                            ConsoleWriteLine( console, "Creating web application root directory '{0}'", applicationPath );
                            Directory.CreateDirectory( applicationPath );
                        }

                        AddFolderPermissions( modifyAccess, enableAspNetCore, appPoolName, applicationPath, setFolderPermissions, serverManager );

                        if ( bindings != null && bindings.Length > 0 )
                        {
                            childApplication.EnabledProtocols = GetEnabledProtocols( bindings );
                        }
                    }

                    // A new site is always committed, even when no bindings or child application
                    // were given.
                    updated = true;
                }

                long siteIdentifier = 0;
                // siteId is applied only when it parses as a number; an empty or non-numeric value
                // is silently ignored, and "5" on a site with ID 3 changes its ID to 5.
                if ( !string.IsNullOrEmpty( siteId ) && long.TryParse( siteId, out siteIdentifier ) )
                {
                    if ( site.Id != siteIdentifier )
                    {
                        ConsoleWriteLine( console, "Updating website ID from {0} to {1}", site.Id, siteIdentifier );
                        site.Id = siteIdentifier;
                        updated = true;
                    }
                }

                if ( updated )
                {
                    // Nothing is committed when no change was detected, yet setFolderPermissions
                    // is still returned filled for the caller to apply.
                    serverManager.CommitChanges();

                    // initial delay to ensure identities were created successfully
                    Task.Delay(500).Wait();
                }
                
                // Only the returned path is expanded, and IIS keeps the stored form; e.g.
                // "%SystemDrive%\inetpub\app" becomes "C:\inetpub\app" when the system drive is
                // C:.
                applicationPath = Environment.ExpandEnvironmentVariables(applicationPath);
                ConsoleWriteLine(console, "Application path with expanded environment variables: {0}", applicationPath);

                return newSite;
            }
        }

        /// <summary>
        /// Finds or creates the pool in the staged configuration as a side effect, then records the
        /// folder, the pool identity name and the access level; the same path may be recorded more
        /// than once.
        /// </summary>
        private static void AddFolderPermissions(bool modifyAccess, bool enableAspNetCore, string appPoolName, string applicationPath, 
                                                 List<SetFolderPermission> setFolderPermissions, ServerManager serverManager)
        {
            var appPool = FindOrCreateAppPool( serverManager, appPoolName, enableAspNetCore );
            setFolderPermissions.Add( new SetFolderPermission
            {
                Path = applicationPath,
                IdentityName = GetAppPoolIdentity( appPool ),
                ModifyAccess = modifyAccess
            } );
        }

        /// <summary>
        /// Applies the requests in list order, expanding environment variables in each path first;
        /// every request on the list is applied, duplicates included.
        /// </summary>
        public static void UpdateSiteFolderPermissions(IDeploymentConsole console, List<SetFolderPermission> setFolderPermissions)
        {
            // always update folder permissions to ensure all is configured correctly, DPAPI may be used which requires specific ACL
            foreach (var setFolderPermission in setFolderPermissions)
            {
                ConsoleWriteLine(console, "Granting '{0}' permissions to '{1}' for '{2}'", (setFolderPermission.ModifyAccess ? "Modify" : "Read"), 
                                                                                                                                setFolderPermission.IdentityName, 
                                                                                                                                setFolderPermission.Path);
                SetupRootFolderPermissions(Environment.ExpandEnvironmentVariables(setFolderPermission.Path), setFolderPermission.IdentityName, setFolderPermission.ModifyAccess);
            }
        }

        /// <summary>
        /// Builds the enabledProtocols string in a fixed order; HTTPS bindings map to "http",
        /// protocols other than these are dropped, and with no match the result is an empty string.
        /// </summary>
        private static string GetEnabledProtocols(IEnumerable<WebsiteBinding> bindings)
        {
            var protocols = new List<string>();
            if (bindings.Any(
                b => b.Protocol == "http" ||
                     b.Protocol == "https"))
            {
                protocols.Add("http");
            }

            if (bindings.Any(
                b => b.Protocol == "net.tcp"))
            {
                protocols.Add( "net.tcp" );
            }
            
            if (bindings.Any(
                b => b.Protocol == "net.pipe"))
            {
                protocols.Add("net.pipe");
            }

            return string.Join(",", protocols.ToArray());
        }

        /// <summary>
        /// Runtime version and identity are set only on a newly added pool; an existing pool is
        /// returned unchanged, and its runtime version is reconciled separately by
        /// UpdateAppPoolManagedRuntimeVersion.
        /// </summary>
        private static ApplicationPool FindOrCreateAppPool(ServerManager serverManager, string appPoolName, bool enableAspNetCore)
        {
            var appPool = serverManager.ApplicationPools[appPoolName];
            if (appPool == null)
            {
                appPool = serverManager.ApplicationPools.Add(appPoolName);
                // Do not set .Net CLR version for ASP.NET Core apps: https://docs.microsoft.com/en-us/aspnet/core/publishing/iis#create-the-iis-site
                appPool.ManagedRuntimeVersion = enableAspNetCore ? "" : "v4.0";

                // IIS 8.0+ - Use ApplicationPoolIdentity
                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
            }

            return appPool;
        }

        /// <summary>
        /// Returns true only when the runtime version had to change, and throws when the pool isn't
        /// in the configuration.
        /// </summary>
        private static bool UpdateAppPoolManagedRuntimeVersion( ServerManager serverManager, string appPoolName, bool enableAspNetCore )
        {
            var appPool = serverManager.ApplicationPools[appPoolName];
            if ( appPool != null )
            {
                // Do not set .Net CLR version for ASP.NET Core apps: https://docs.microsoft.com/en-us/aspnet/core/publishing/iis#create-the-iis-site
                var targetManagedRuntimeVersion = enableAspNetCore ? "" : "v4.0";
                 // An empty target string stands for No Managed Code, so a pool currently on
                 // "v4.0" switches when enableAspNetCore is true, and the reverse.
                 if ( !string.Equals( appPool.ManagedRuntimeVersion, targetManagedRuntimeVersion ) )
                 {
                     appPool.ManagedRuntimeVersion = targetManagedRuntimeVersion;
                     return true;
                 }
                 return false;
            }

            throw new Exception( string.Format( "Unable to find Application pool '{0}'", appPoolName ) );
        }

        /// <summary>
        /// Produces the names that SetupRootFolderPermissions recognises; e.g.
        /// ApplicationPoolIdentity on pool "Shop" yields "IIS APPPOOL\Shop", and any other identity
        /// type throws.
        /// </summary>
        private static string GetAppPoolIdentity(ApplicationPool appPool)
        {
            var identityType = appPool.ProcessModel.IdentityType;
            switch (identityType)
            {
                case ProcessModelIdentityType.ApplicationPoolIdentity:
                    return "IIS APPPOOL\\" + appPool.Name;
                case ProcessModelIdentityType.NetworkService:
                    return "NETWORK SERVICE";
                case ProcessModelIdentityType.SpecificUser:
                    return appPool.ProcessModel.UserName;
                case ProcessModelIdentityType.LocalService:
                    return "LocalService";
                case ProcessModelIdentityType.LocalSystem:
                    return "LocalSystem";
                default:
                    throw new Exception("Unsupported appPool identity type: " + appPool.ProcessModel.IdentityType);
            }
        }

        /// <summary>
        /// Grants the identity inheritable rights on the folder while keeping all other existing
        /// rules; in read-only mode it first strips Modify grants shaped like the ones this method
        /// writes.
        /// </summary>
        private static void SetupRootFolderPermissions(string path, string appPoolIdentityName, bool modifyAccess)
        {
            IdentityReference identity;
            // The three built-in service names are turned into well-known SIDs rather than looked
            // up as account names.
            if (appPoolIdentityName == "NETWORK SERVICE")
            {
                identity = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            }
            else if (appPoolIdentityName == "LocalService")
            {
                identity = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            }
            else if (appPoolIdentityName == "LocalSystem")
            {
                identity = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            }
            else
            {
                Task.Delay(300).Wait();
                // Any other name, including virtual pool accounts and specific users, is used as
                // an NTAccount and has to name an existing account.
                identity = new NTAccount(appPoolIdentityName);
            }

            var security = Directory.GetAccessControl(path);

            // remove any other access modify rules
            if (!modifyAccess)
            {
                // Removes earlier Modify grants with the same inheritance shapes as the rules
                // added below, so switching a folder to read-only downgrades a previous Modify
                // grant.
                security.RemoveAccessRule( new FileSystemAccessRule( identity, FileSystemRights.Modify,
                                                                     InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow ) );
                security.RemoveAccessRule( new FileSystemAccessRule( identity, FileSystemRights.Modify,
                                                                     InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow ) );
            }

            //https://msdn.microsoft.com/en-us/library/system.security.accesscontrol.filesystemrights(v=vs.110).aspx
            //https://msdn.microsoft.com/en-us/library/fae88e13.aspx
            // Modify: The right to read and write a file or folder, including deleting the file or folder (as chained down the folder structure) - modify for the website's folder
            // ReadAndExecute: The right to read and execute a file. Even WCF services need to "read" and "execute" the files.
            // Note: Never, under any circumstance, add "Write" privileges to the web root folder, or any child folder.
            var access = modifyAccess ? FileSystemRights.Modify : FileSystemRights.ReadAndExecute;

            // Two rules are needed: ContainerInherit carries the right to subfolders and
            // ObjectInherit carries it to files, and together they cover the whole tree.
            security.AddAccessRule( new FileSystemAccessRule( identity, access,
                                                             InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow ) );
            security.AddAccessRule( new FileSystemAccessRule( identity, access,
                                                             InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow ) );

            // Writes the modified ACL back; until this call the changes exist only in the security
            // object.
            Directory.SetAccessControl( path, security );
        }

        /// <summary>
        /// Does nothing when the pool doesn't exist or is already stopped or stopping.
        /// </summary>
        public static void StopAppPool(string poolName)
        {
            using (var server = new ServerManager())
            {
                var appPool = server.ApplicationPools[poolName];
                if (appPool != null && (appPool.State == ObjectState.Started || appPool.State == ObjectState.Starting))
                {
                    appPool.Stop();
                }
            }
        }

        /// <summary>
        /// Does nothing when the pool doesn't exist or is already started or starting.
        /// </summary>
        public static void StartAppPool(string poolName)
        {
            using (var server = new ServerManager())
            {
                var appPool = server.ApplicationPools[poolName];
                if (appPool != null)
                {
                    if (appPool.State == ObjectState.Stopped || appPool.State == ObjectState.Stopping)
                    {
                        appPool.Start();
                    }
                }
            }
        }
        
        /// <summary>
        /// Searches the local machine stores "My" then "WebHosting", and returns the first hash
        /// found together with the store it came from, which the HTTPS binding calls need.
        /// </summary>
        private static byte[] FindCertificateHashAllStores(string friendlyNameOrThumbprint, out string storeName)
        {
            var stores = new[]{ "My", "WebHosting" };

            foreach ( var store in stores )
            {
                storeName = store;

                var hash = FindCertificateHash( store, friendlyNameOrThumbprint );
                if ( hash != null )
                {
                    return hash;
                }
            }

            // Reached only when neither store holds a matching, unexpired certificate.
            throw new ArgumentNullException( @"Certificate with name or thumbprint not found in ""My"" and ""WebHosting"" stores: " + friendlyNameOrThumbprint );
        }

        /// <summary>
        /// Throws on an empty name before any store is opened; OpenExistingOnly makes opening fail
        /// for a store that doesn't exist instead of creating it.
        /// </summary>
        private static byte[] FindCertificateHash( string storeName, string friendlyNameOrThumbprint )
        {
            if ( string.IsNullOrEmpty( friendlyNameOrThumbprint ) )
            {
                throw new ArgumentNullException( "Specify certificate name or thumbprint." );
            }

            var store = new X509Store( storeName, StoreLocation.LocalMachine );
            store.Open( OpenFlags.OpenExistingOnly );

            foreach ( var cert in store.Certificates )
            {
                // Certificates whose expiry is earlier than the current local time are skipped, so
                // an expired certificate is treated as not found.
                if ( cert.NotAfter > DateTime.Now )
                {
                    // Matches the friendly name case-sensitively, or the subject simple name or
                    // thumbprint ignoring case; the first match in store order wins.
                    if ( friendlyNameOrThumbprint.Equals( cert.FriendlyName ) ||
                         friendlyNameOrThumbprint.Equals( cert.GetNameInfo( X509NameType.SimpleName, false ), StringComparison.OrdinalIgnoreCase ) ||
                         friendlyNameOrThumbprint.Equals( cert.Thumbprint, StringComparison.OrdinalIgnoreCase ) )
                    {
                        return cert.GetCertHash();
                    }
                }
            }

            return null;
        }

        private static void PrintBindings(IDeploymentConsole console, WebsiteBinding[] bindings)
        {
            if (bindings == null)
            {
                return;
            }

            foreach (var binding in bindings)
            {
                ConsoleWriteLine( console, " - {0}", binding.ToString() );
            }
        }

        /// <summary>
        /// Formats with string.Format, so message placeholders must match args; a null console
        /// drops the message without formatting it.
        /// </summary>
        private static void ConsoleWriteLine(IDeploymentConsole console, string message, params object[] args)
        {
            console?.WriteLine(string.Format(message, args), ConsoleColor.DarkGray, null);
        }

        /// <summary>
        /// One ACL request collected by SetupWebsite and applied later by
        /// UpdateSiteFolderPermissions; Path may still contain environment variables.
        /// </summary>
        public class SetFolderPermission
        {
            public string Path;
            public string IdentityName;
            public bool ModifyAccess;
        }
    }
}
