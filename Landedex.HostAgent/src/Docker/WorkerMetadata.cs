/*
 * Persists one worker's state as named values under an HKLM registry key built from the build
 * cloud id and worker name. Each property get or set opens the key again and caches nothing, so
 * the state survives process restarts and is shared by instances with the same id and name. A
 * missing key or value reads as null, which Status turns into Create and StatusUpdated into the
 * current time; setters create the key on demand, and Delete removes the whole key tree.
 */
using System;
using Microsoft.Win32;

namespace Landedex.HostAgent.Docker
{
    public class WorkerMetadata
    {
        /// <summary>
        /// Formatted with the build cloud id and worker name, for example "SOFTWARE\Landedex\Host
        /// Agent\Clouds\3\Metadata\w1" under HKLM.
        /// </summary>
        public const string WORKER_METADATA_KEY = @"SOFTWARE\Landedex\Host Agent\Clouds\{0}\Metadata\{1}";

        private int buildCloudId;

        private string workerName;

        /// <summary>
        /// Stored as the enum name; Enum.Parse throws on text that is not a WorkerStatus name.
        /// </summary>
        public WorkerStatus Status
        {
            get
            {
                string status = (string)GetMetadata("Status");
                if (status == null)
                    return WorkerStatus.Create;

                return (WorkerStatus)Enum.Parse(typeof(WorkerStatus), status);
            }

            set
            {
                SetMetadata("Status", value.ToString());
            }
        }


        /// <summary>
        /// Written with DateTime.ToString and read with DateTime.Parse in the current culture and
        /// local time, so only whole seconds survive the round trip.
        /// </summary>
        public DateTime StatusUpdated
        {
            get
            {
                string statusUpdatedStr = (string)GetMetadata("StatusUpdated");
                if (statusUpdatedStr == null)
                    return DateTime.Now;

                return DateTime.Parse(statusUpdatedStr);
            }

            set
            {
                SetMetadata("StatusUpdated", value.ToString());
            }
        }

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
        /// Written as a boxed int, which the registry stores as a DWORD and returns as an int;
        /// reading before any value is written throws, because null cannot be unboxed to int.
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

        public string ImageName
        {
            get
            {
                return (string)GetMetadata("ImageName");
            }

            set
            {
                SetMetadata("ImageName", value);
            }
        }

        public string ContainerId
        {
            get
            {
                return (string)GetMetadata("ContainerId");
            }

            set
            {
                SetMetadata("ContainerId", value);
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

        public WorkerMetadata(int buildCloudId, string workerName)
        {
            this.buildCloudId = buildCloudId;
            this.workerName = workerName;
        }

        /// <summary>
        /// Opens the key read-only on each call; a missing key or value returns defaultValue, which
        /// every caller here leaves as null.
        /// </summary>
        private object GetMetadata(string name, object defaultValue = null)
        {
            object value = null;

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetRegKeyName(), false))
            {
                if (key != null)
                {
                    value = key.GetValue(name);
                }
            }

            return value ?? defaultValue;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, creating it if absent; a null value removes the
        /// named value, without throwing if it is already gone, while an empty string is stored.
        /// </summary>
        private void SetMetadata(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GetRegKeyName()))
            {
                if (value != null)
                {
                    key.SetValue(name, value);
                }
                else
                {
                    key.DeleteValue(name, false);
                }
            }
        }

        /// <summary>
        /// An already missing key is ignored, so repeated deletes do not throw.
        /// </summary>
        public void Delete()
        {
            Registry.LocalMachine.DeleteSubKeyTree(GetRegKeyName(), false);
        }

        private string GetRegKeyName()
        {
            return String.Format(WORKER_METADATA_KEY, buildCloudId, workerName);
        }
    }
}
