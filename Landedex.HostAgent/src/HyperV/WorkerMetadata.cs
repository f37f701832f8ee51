/*
 * Persists one worker's state, settings and usage figures as named values under a per-worker
 * registry key in HKEY_LOCAL_MACHINE, so they outlive the agent process. Every property getter and
 * setter goes through GetMetadata or SetMetadata, which open the key afresh on each access.
 * Nothing is cached, so an instance is only the cloud id and worker name that locate the key.
 * Enums, dates and booleans are stored as text and parsed back, ints as DWords and longs as
 * QWords. Missing values fall back to a per-property default, and Delete drops the key with all
 * its values; the next setter call recreates it.
 */
using Microsoft.Win32;
using System;

namespace Landedex.HostAgent.HyperV
{
    public class WorkerMetadata
    {
        /// <summary>
        /// Composite-format template under HKEY_LOCAL_MACHINE, with {0} the build cloud id and {1}
        /// the worker name. Cloud 7 with worker "build-1" maps to SOFTWARE\Landedex\Host
        /// Agent\Clouds\7\Metadata\build-1, below the Clouds\7 key where WorkerCloudBase.SaveConfig
        /// writes the cloud's Configuration value.
        /// </summary>
        public const string WORKER_METADATA_KEY = @"SOFTWARE\Landedex\Host Agent\Clouds\{0}\Metadata\{1}";
        /// <summary>
        /// These two fields are the whole identity: two instances built with the same pair read and
        /// write the same registry values.
        /// </summary>
        private int buildCloudId;
        private string workerName;

        /// <summary>
        /// Stored as the enum member's name. With no stored value, a read reports
        /// WorkerStatus.Create, so a new worker, or one whose key was deleted, starts from that
        /// state.
        /// </summary>
        public WorkerStatus Status
        {
            get
            {
                var status = (string)GetMetadata("Status");
                if (status == null)
                    return WorkerStatus.Create;

                // Enum.Parse is case-sensitive here and throws ArgumentException for text that is
                // not a WorkerStatus member name, so the stored text must match what the setter's
                // ToString wrote.
                return (WorkerStatus)Enum.Parse(typeof(WorkerStatus), status);
            }
            set
            {
                SetMetadata("Status", value.ToString());
            }
        }

        public DateTime StatusUpdated
        {
            get
            {
                var value = (string)GetMetadata("StatusUpdated");
                // With nothing stored, the current local time is returned, so any elapsed time
                // measured from it comes out near zero instead of failing.
                if (value == null)
                    return DateTime.Now;

                // Parsing uses the current culture, as does the setter's ToString, so the round
                // trip only holds while the host's culture settings stay the same.
                return DateTime.Parse(value);
            }
            set
            {
                // DateTime.ToString() writes the general date and long time pattern, which drops
                // fractional seconds. A value read back can therefore be up to a second earlier
                // than the one set.
                SetMetadata("StatusUpdated", value.ToString());
            }
        }

        /// <summary>
        /// Boolean properties share one pattern. The setter writes the string "True" or "False",
        /// and the getter reads a missing value as false. Otherwise it uses bool.Parse, which
        /// ignores case and surrounding whitespace but throws FormatException on any other text.
        /// </summary>
        public bool Preheated
        {
            get
            {
                var value = (string)GetMetadata("Preheated");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("Preheated", value.ToString());
            }
        }

        public bool VmqEnabled
        {
            get
            {
                var value = (string)GetMetadata("VmqEnabled");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("VmqEnabled", value.ToString());
            }
        }

        public bool DisableNetbios
        {
            get
            {
                var value = (string)GetMetadata("DisableNetbios");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("DisableNetbios", value.ToString());
            }
        }

        public bool CustomImage
        {
            get
            {
                var value = (string)GetMetadata("CustomImage");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("CustomImage", value.ToString());
            }
        }
        
        public bool CreateIdleWorker
        {
            get
            {
                var value = (string)GetMetadata("CreateIdleWorker");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("CreateIdleWorker", value.ToString());
            }
        }

        /// <summary>
        /// String properties return null when the value or the whole key is absent. Assigning null
        /// removes the stored value rather than writing an empty string.
        /// </summary>
        public string WorkerId
        {
            get
            {
                return (string)GetMetadata("WorkerId");
            }
            set
            {
                SetMetadata("WorkerId", value);
            }
        }

        public string JobId
        {
            get
            {
                return (string)GetMetadata("JobId");
            }
            set
            {
                SetMetadata("JobId", value);
            }
        }

        /// <summary>
        /// Unlike most numeric properties, this one has no default. Reading it before it is set, or
        /// after Delete, unboxes null and throws NullReferenceException.
        /// </summary>
        public int JobTimeout
        {
            get
            {
                return (int)GetMetadata("JobTimeout");
            }
            set
            {
                SetMetadata("JobTimeout", value);
            }
        }

        public string JobName
        {
            get
            {
                return (string)GetMetadata("JobName");
            }
            set
            {
                SetMetadata("JobName", value);
            }
        }

        public string ImagePath
        {
            get
            {
                return (string)GetMetadata("ImagePath");
            }
            set
            {
                SetMetadata("ImagePath", value);
            }
        }

        public string ImageOsType
        {
            get
            {
                return (string)GetMetadata("ImageOsType");
            }
            set
            {
                SetMetadata("ImageOsType", value);
            }
        }

        public string ImageDirectory
        {
            get
            {
                return (string)GetMetadata("ImageDirectory");
            }
            set
            {
                SetMetadata("ImageDirectory", value);
            }
        }

        public string WorkerDirectory
        {
            get
            {
                return (string)GetMetadata("WorkerDirectory");
            }
            set
            {
                SetMetadata("WorkerDirectory", value);
            }
        }

        /// <summary>
        /// A missing Generation reads as 1; the numeric properties with a fallback otherwise use 0.
        /// </summary>
        public int Generation
        {
            get
            {
                return (int)GetMetadata("Generation", 1);
            }
            set
            {
                SetMetadata("Generation", value);
            }
        }

        /// <summary>
        /// RamMB and CpuCount have no default either, so they must be written before they are read.
        /// </summary>
        public int RamMB
        {
            get
            {
                return (int)GetMetadata("RamMB");
            }
            set
            {
                SetMetadata("RamMB", value);
            }
        }

        public int CpuCount
        {
            get
            {
                return (int)GetMetadata("CpuCount");
            }
            set
            {
                SetMetadata("CpuCount", value);
            }
        }

        public bool NestedVirtualizationEnabled
        {
            get
            {
                var value = (string)GetMetadata("NestedVirtualizationEnabled");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("NestedVirtualizationEnabled", value.ToString());
            }
        }

        public bool MacAddressSpoofingEnabled
        {
            get
            {
                var value = (string)GetMetadata("MacAddressSpoofingEnabled");
                if (value == null)
                    return false;

                return bool.Parse(value);
            }
            set
            {
                SetMetadata("MacAddressSpoofingEnabled", value.ToString());
            }
        }

        /// <summary>
        /// Defaulted int properties pass a boxed 0, so a missing value reads as 0. A written value
        /// is a DWord, which the registry API returns as a boxed int that the (int) cast accepts.
        /// </summary>
        public int MaxIOPS
        {
            get
            {
                return (int)GetMetadata("MaxIOPS", 0);
            }
            set
            {
                SetMetadata("MaxIOPS", value);
            }
        }

        public int MaxRamMB
        {
            get
            {
                return (int)GetMetadata("MaxRamMB", 0);
            }
            set
            {
                SetMetadata("MaxRamMB", value);
            }
        }

        public string QueueName
        {
            get
            {
                return (string)GetMetadata("QueueName");
            }
            set
            {
                SetMetadata("QueueName", value);
            }
        }

        public string Partition
        {
            get
            {
                return (string)GetMetadata("Partition");
            }
            set
            {
                SetMetadata("Partition", value);
            }
        }

        public int NetworkVlan
        {
            get
            {
                return (int)GetMetadata("NetworkVlan", 0);
            }
            set
            {
                SetMetadata("NetworkVlan", value);
            }
        }

        public string NetworkSwitchName
        {
            get
            {
                return (string)GetMetadata("NetworkSwitchName");
            }
            set
            {
                SetMetadata("NetworkSwitchName", value);
            }
        }

        /// <summary>
        /// The addressing properties are stored under names prefixed with Network (IpAddress as
        /// NetworkIpAddress, and so on). Anything reading the registry directly must use those
        /// value names, not the property names.
        /// </summary>
        public string IpAddress
        {
            get
            {
                return (string)GetMetadata("NetworkIpAddress");
            }
            set
            {
                SetMetadata("NetworkIpAddress", value);
            }
        }

        public string SubnetMask
        {
            get
            {
                return (string)GetMetadata("NetworkSubnetMask");
            }
            set
            {
                SetMetadata("NetworkSubnetMask", value);
            }
        }

        public string DefaultGateway
        {
            get
            {
                return (string)GetMetadata("NetworkDefaultGateway");
            }
            set
            {
                SetMetadata("NetworkDefaultGateway", value);
            }
        }

        public string DnsServerPrimary
        {
            get
            {
                return (string)GetMetadata("NetworkDnsServerPrimary");
            }
            set
            {
                SetMetadata("NetworkDnsServerPrimary", value);
            }
        }

        public string DnsServerSecondary
        {
            get
            {
                return (string)GetMetadata("NetworkDnsServerSecondary");
            }
            set
            {
                SetMetadata("NetworkDnsServerSecondary", value);
            }
        }

        public string LastError
        {
            get
            {
                return (string)GetMetadata("LastError");
            }
            set
            {
                SetMetadata("LastError", value);
            }
        }

        public string LastException
        {
            get
            {
                return (string)GetMetadata("LastException");
            }
            set
            {
                SetMetadata("LastException", value);
            }
        }

        public int MaxDiskSizeQuotaMb
        {
            get
            {
                return (int)GetMetadata("MaxDiskSizeQuotaMb", 0);
            }
            set
            {
                SetMetadata("MaxDiskSizeQuotaMb", value);
            }
        }

        public int MaxIncomingTrafficQuotaMb
        {
            get
            {
                return (int)GetMetadata("MaxIncomingTrafficQuotaMb", 0);
            }
            set
            {
                SetMetadata("MaxIncomingTrafficQuotaMb", value);
            }
        }

        public int MaxOutgoingTrafficQuotaMb
        {
            get
            {
                return (int)GetMetadata("MaxOutgoingTrafficQuotaMb", 0);
            }
            set
            {
                SetMetadata("MaxOutgoingTrafficQuotaMb", value);
            }
        }

        public int SampleCounter
        {
            get
            {
                return (int)GetMetadata("SampleCounter", 0);
            }
            set
            {
                SetMetadata("SampleCounter", value);
            }
        }

        public long NetworkReceivedBytesTotal
        {
            get
            {
                // Long properties pass 0L rather than 0 because unboxing a boxed int to long
                // throws InvalidCastException. The setter's long argument makes SetMetadata write
                // a QWord, which reads back as a boxed long.
                return (long)GetMetadata("NetworkReceivedBytesTotal", 0L);
            }
            set
            {
                SetMetadata("NetworkReceivedBytesTotal", value);
            }
        }

        public long NetworkSentBytesTotal
        {
            get
            {
                return (long)GetMetadata("NetworkSentBytesTotal", 0L);
            }
            set
            {
                SetMetadata("NetworkSentBytesTotal", value);
            }
        }

        /// <summary>
        /// The per-second figures are ints stored as DWords, so they cannot exceed int.MaxValue
        /// (2,147,483,647). The running totals above use longs and QWords instead.
        /// </summary>
        public int NetworkSentBytesSecAvg
        {
            get
            {
                return (int)GetMetadata("NetworkSentBytesSecAvg", 0);
            }
            set
            {
                SetMetadata("NetworkSentBytesSecAvg", value);
            }
        }

        public int NetworkSentBytesSecMax
        {
            get
            {
                return (int)GetMetadata("NetworkSentBytesSecMax", 0);
            }
            set
            {
                SetMetadata("NetworkSentBytesSecMax", value);
            }
        }

        public int NetworkReceivedBytesSecAvg
        {
            get
            {
                return (int)GetMetadata("NetworkReceivedBytesSecAvg", 0);
            }
            set
            {
                SetMetadata("NetworkReceivedBytesSecAvg", value);
            }
        }

        public int NetworkReceivedBytesSecMax
        {
            get
            {
                return (int)GetMetadata("NetworkReceivedBytesSecMax", 0);
            }
            set
            {
                SetMetadata("NetworkReceivedBytesSecMax", value);
            }
        }

        public long DiskSizeBytesTotal
        {
            get
            {
                return (long)GetMetadata("DiskSizeBytesTotal", 0L);
            }
            set
            {
                SetMetadata("DiskSizeBytesTotal", value);
            }
        }

        public long DiskWriteBytesTotal
        {
            get
            {
                return (long)GetMetadata("DiskWriteBytesTotal", 0L);
            }
            set
            {
                SetMetadata("DiskWriteBytesTotal", value);
            }
        }

        public long DiskReadBytesTotal
        {
            get
            {
                return (long)GetMetadata("DiskReadBytesTotal", 0L);
            }
            set
            {
                SetMetadata("DiskReadBytesTotal", value);
            }
        }

        public int DiskWriteBytesSecAvg
        {
            get
            {
                return (int)GetMetadata("DiskWriteBytesSecAvg", 0);
            }
            set
            {
                SetMetadata("DiskWriteBytesSecAvg", value);
            }
        }

        public int DiskWriteBytesSecMax
        {
            get
            {
                return (int)GetMetadata("DiskWriteBytesSecMax", 0);
            }
            set
            {
                SetMetadata("DiskWriteBytesSecMax", value);
            }
        }

        public int DiskReadBytesSecAvg
        {
            get
            {
                return (int)GetMetadata("DiskReadBytesSecAvg", 0);
            }
            set
            {
                SetMetadata("DiskReadBytesSecAvg", value);
            }
        }

        public int DiskReadBytesSecMax
        {
            get
            {
                return (int)GetMetadata("DiskReadBytesSecMax", 0);
            }
            set
            {
                SetMetadata("DiskReadBytesSecMax", value);
            }
        }

        public int DiskWriteIopsAvg
        {
            get
            {
                return (int)GetMetadata("DiskWriteIopsAvg", 0);
            }
            set
            {
                SetMetadata("DiskWriteIopsAvg", value);
            }
        }

        public int DiskWriteIopsMax
        {
            get
            {
                return (int)GetMetadata("DiskWriteIopsMax", 0);
            }
            set
            {
                SetMetadata("DiskWriteIopsMax", value);
            }
        }

        public int DiskReadIopsAvg
        {
            get
            {
                return (int)GetMetadata("DiskReadIopsAvg", 0);
            }
            set
            {
                SetMetadata("DiskReadIopsAvg", value);
            }
        }

        public int DiskReadIopsMax
        {
            get
            {
                return (int)GetMetadata("DiskReadIopsMax", 0);
            }
            set
            {
                SetMetadata("DiskReadIopsMax", value);
            }
        }

        public int CpuGuestRunTimeAvg
        {
            get
            {
                return (int)GetMetadata("CpuGuestRunTimeAvg", 0);
            }
            set
            {
                SetMetadata("CpuGuestRunTimeAvg", value);
            }
        }

        public int MemoryGuestVisibleMbytesAvg
        {
            get
            {
                return (int)GetMetadata("MemoryGuestVisibleMbytesAvg", 0);
            }
            set
            {
                SetMetadata("MemoryGuestVisibleMbytesAvg", value);
            }
        }

        public int MemoryGuestVisibleMbytesMax
        {
            get
            {
                return (int)GetMetadata("MemoryGuestVisibleMbytesMax", 0);
            }
            set
            {
                SetMetadata("MemoryGuestVisibleMbytesMax", value);
            }
        }

        public int MemoryPressureAvg
        {
            get
            {
                return (int)GetMetadata("MemoryPressureAvg", 0);
            }
            set
            {
                SetMetadata("MemoryPressureAvg", value);
            }
        }

        /// <summary>
        /// As with every property, each get and set opens and closes the key on its own. Updating
        /// several statistics is therefore a series of separate writes, and a concurrent reader can
        /// see some updated and others not yet.
        /// </summary>
        public int MemoryPressureMax
        {
            get
            {
                return (int)GetMetadata("MemoryPressureMax", 0);
            }
            set
            {
                SetMetadata("MemoryPressureMax", value);
            }
        }

        /// <summary>
        /// Only stores the key coordinates. No registry access happens until a property or Delete
        /// is used, so building an instance for a worker that has no key creates nothing, and reads
        /// just return defaults.
        /// </summary>
        public WorkerMetadata(int buildCloudId, string workerName)
        {
            this.buildCloudId = buildCloudId;
            this.workerName = workerName;
        }

        /// <summary>
        /// Returns the raw registry value, or defaultValue when either the key or the named value
        /// is missing. The object keeps the registry's own type, so each caller casts to the type
        /// its setter wrote.
        /// </summary>
        private object GetMetadata(string name, object defaultValue = null)
        {
            object value = null;
            // The false argument opens the key without write access, and the using block closes
            // the handle before the value is returned.
            using (var regKey = Registry.LocalMachine.OpenSubKey(GetRegKeyName(), false))
            {
                if (regKey != null)
                    value = regKey.GetValue(name);
            }

            return value ?? defaultValue;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, creating any missing part of the path first, so
        /// setters work even on a worker that has no key yet.
        /// </summary>
        private void SetMetadata(string name, object value)
        {
            using (var regKey = Registry.LocalMachine.CreateSubKey(GetRegKeyName()))
            {
                // A null value deletes the named value instead of writing it. The false flag stops
                // the delete from throwing when the value is already absent, and the key itself
                // stays even if it becomes empty.
                if (value != null)
                {
                    // The registry kind follows the runtime type: JobTimeout = 600 is written as a
                    // DWord and a long total as a QWord. Anything else, in practice the strings
                    // the properties pass, uses the kind the API infers, a plain string value for
                    // strings.
                    if (value is int)
                        regKey.SetValue(name, value, RegistryValueKind.DWord);
                    else if (value is long)
                        regKey.SetValue(name, value, RegistryValueKind.QWord);
                    else
                        regKey.SetValue(name, value);
                }
                else
                    regKey.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Removes the worker's key and every value under it; the false flag makes deleting a key
        /// that does not exist a no-op. Afterwards getters return their defaults (Status reads
        /// Create), those without a default throw, and the next setter recreates the key.
        /// </summary>
        public void Delete()
        {
            Registry.LocalMachine.DeleteSubKeyTree(GetRegKeyName(), false);
        }

        private string GetRegKeyName()
        {
            // Rebuilt on every read, write and delete from the two fields set in the constructor.
            return string.Format(WORKER_METADATA_KEY, buildCloudId, workerName);
        }
    }
}
