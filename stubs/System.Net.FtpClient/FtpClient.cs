// Stand-in for the System.Net.FtpClient package, which is not served here: the members
// Landedex.Deploy.Ftp calls, handing the FTP/FTPS work on to FluentFTP.
// Host may carry a port ("host:port"); without one the FTP port 21 is used.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using FluentFtp = FluentFTP;

namespace System.Net.FtpClient
{
    public enum FtpDataConnectionType { AutoPassive, PORT }

    public enum FtpEncryptionMode { None, Explicit }

    public delegate void FtpSslValidation(FtpClient control, FtpSslValidationEventArgs e);

    public class FtpSslValidationEventArgs : EventArgs
    {
        public SslPolicyErrors PolicyErrors { get; set; }
        public bool Accept { get; set; }
    }

    /// <summary>
    /// Trace listeners that get the FTP conversation of every client connected after they were added.
    /// </summary>
    public static class FtpTrace
    {
        internal static readonly List<TraceListener> Listeners = new List<TraceListener>();

        public static void AddListener(TraceListener listener)
        {
            lock (Listeners) Listeners.Add(listener);
        }
    }

    public class FtpClient
    {
        private FluentFtp.FtpClient ftp;

        // FluentFTP always uses the control connection's own data connections, as false asks.
        public bool EnableThreadSafeDataConnections { get; set; }
        public string Host { get; set; }
        public NetworkCredential Credentials { get; set; }
        public FtpDataConnectionType DataConnectionType { get; set; }
        public FtpEncryptionMode EncryptionMode { get; set; }
        public event FtpSslValidation ValidateCertificate;

        public bool IsConnected => ftp != null && ftp.IsConnected;

        public void Connect()
        {
            var separator = Host.LastIndexOf(':');
            ftp = separator == -1
                ? new FluentFtp.FtpClient(Host)
                : new FluentFtp.FtpClient(Host.Substring(0, separator), int.Parse(Host.Substring(separator + 1)));
            ftp.Credentials = Credentials;
            ftp.Config.DataConnectionType = DataConnectionType == FtpDataConnectionType.PORT ? FluentFtp.FtpDataConnectionType.PORT : FluentFtp.FtpDataConnectionType.AutoPassive;
            ftp.Config.EncryptionMode = EncryptionMode == FtpEncryptionMode.Explicit ? FluentFtp.FtpEncryptionMode.Explicit : FluentFtp.FtpEncryptionMode.None;
            ftp.ValidateCertificate += (control, e) =>
            {
                var args = new FtpSslValidationEventArgs { PolicyErrors = e.PolicyErrors, Accept = e.PolicyErrors == SslPolicyErrors.None };
                ValidateCertificate?.Invoke(this, args);
                e.Accept = args.Accept;
            };
            TraceListener[] listeners;
            // Listeners are copied once at connect, so a listener added later misses this client's
            // conversation, and every message goes to every listener whatever its level.
            lock (FtpTrace.Listeners) listeners = FtpTrace.Listeners.ToArray();
            if (listeners.Length > 0)
            {
                ftp.LegacyLogger = (level, message) =>
                {
                    foreach (var listener in listeners) listener.WriteLine(message);
                };
            }
            ftp.Connect();
        }

        public bool DirectoryExists(string path)
        {
            return ftp.DirectoryExists(path);
        }

        public void CreateDirectory(string path)
        {
            ftp.CreateDirectory(path);
        }

        /// <summary>
        /// Stream to the remote file; closing it finishes the transfer and reads the server's reply.
        /// </summary>
        public Stream OpenWrite(string path)
        {
            return new UploadStream(ftp, ftp.OpenWrite(path));
        }

        public void Disconnect()
        {
            ftp.Disconnect();
        }

        /// <summary>
        /// An upload's data stream: once closed, an error reply to the transfer throws.
        /// </summary>
        private class UploadStream : Stream
        {
            private readonly FluentFtp.FtpClient ftp;
            private Stream data;

            public UploadStream(FluentFtp.FtpClient ftp, Stream data)
            {
                this.ftp = ftp;
                this.data = data;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override void Flush()
            {
                data.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                data.Write(buffer, offset, count);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && data != null)
                {
                    data.Dispose();
                    data = null;
                    var reply = ftp.GetReply();
                    if (!reply.Success)
                        throw new FluentFtp.Exceptions.FtpCommandException(reply);
                }
                base.Dispose(disposing);
            }
        }
    }
}
