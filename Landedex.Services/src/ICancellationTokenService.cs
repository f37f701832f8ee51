/*
 * Hands out cancellation tokens by string id and cancels them by that id.
 */
namespace Landedex.Services;

public interface ICancellationTokenService
{
    CancellationToken GetToken(string tokenId);
    void CancelToken(string tokenId);
}
