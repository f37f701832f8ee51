/*
 * Activation result codes: -4 through -1 are explicit, Success is zero, and the remaining members
 * follow as 1 through 4.
 */
namespace Landedex.BuildAgent
{
    public enum ActivationResponseCode
    {
        TooManyMachines = -4,

        CouldNotFindLicense = -3,
        UserLookupFailure = -2,
        MissingData = -1,

        Success = 0,
        ServerError,
        DataError,
        ActivationError,
        InvalidProductVersion
    }
}
