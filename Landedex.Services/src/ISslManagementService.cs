/*
 * Declares SSL certificate management: StartAsync and StopAsync lifecycle methods, Let's Encrypt
 * renewal and challenge loading, saving and enabling a custom certificate from raw bytes, and
 * disabling the certificate.
 */
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface ISslManagementService 
    {
        Task StartAsync(System.Threading.CancellationToken cancellationToken);
        Task StopAsync(System.Threading.CancellationToken cancellationToken);
        Task<string> RenewLetsEncryptCertificate();
        Task SaveCustomCertificate(byte[] bytes);
        Task<string> EnableCustomCertificate();
        LetsEncryptChallenge[] LoadChallenges();
        Task<string> DisableCertificate();
    }
}
