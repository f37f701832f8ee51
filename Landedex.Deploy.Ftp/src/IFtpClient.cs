using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.Ftp
{
    /// <summary>
    /// What FtpDeploymentProvider needs of the FTP, FTPS and SFTP clients.
    /// </summary>
    public interface IFtpClient : IDisposable
    {
        string ServerUri { get; }

        Task CreateDirectory(string remotePath, CancellationToken cancellationToken);

        Task UploadFile(Stream sourceStream, string remotePath, CancellationToken cancellationToken);
    }
}
