/*
 * Declares the user profile functions of Windows' userenv.dll, so calls only work on Windows.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Landedex.Utilities
{
    /// <summary>
    /// User profile functions of Windows' userenv.dll.
    /// </summary>
    internal static class ProfileNativeMethods
    {
        /// <summary>
        /// Returns an HRESULT; the buffer receives the profile path, and its capacity in characters
        /// goes in the last argument.
        /// </summary>
        [DllImport("userenv.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int CreateProfile(string pszUserSid, string pszUserName, StringBuilder pszProfilePath, uint cchProfilePath);

        /// <summary>
        /// With SetLastError, a false result leaves the Win32 error readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteProfile(string sidString, string profilePath, string computerName);
    }
}
