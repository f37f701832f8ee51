/*
 * Copies a SecureString's characters into an ordinary managed string by way of an unmanaged
 * Unicode buffer, which the finally block zeroes and frees whether or not the copy succeeds.
 */
namespace Landedex.Utilities
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString secStr)
        {
            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = Marshal.SecureStringToGlobalAllocUnicode(secStr);
                return Marshal.PtrToStringUni(bstr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }
    }
}
