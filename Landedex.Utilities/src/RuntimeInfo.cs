using System.Runtime.InteropServices;

namespace Landedex.Utilities
{
    /// <summary>
    /// The operating system the process runs on.
    /// </summary>
    public static class RuntimeInfo
    {
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        public static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// A client edition of Windows (a workstation product type), not Windows Server.
        /// </summary>
        public static bool IsWindowsDesktop => IsWindows && GetWindowsVersion().ProductType == VER_NT_WORKSTATION;

        /// <summary>
        /// The Windows build number (e.g. 17134), read from the kernel so that no application
        /// manifest can hide it; 0 on other systems.
        /// </summary>
        public static int WindowsBuildNumber => IsWindows ? (int)GetWindowsVersion().BuildNumber : 0;

        private const byte VER_NT_WORKSTATION = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfoEx
        {
            public int OSVersionInfoSize;
            public uint MajorVersion;
            public uint MinorVersion;
            public uint BuildNumber;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);

        private static OsVersionInfoEx GetWindowsVersion()
        {
            var info = new OsVersionInfoEx { OSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx)) };
            RtlGetVersion(ref info);
            return info;
        }
    }
}
