namespace Landedex.Services
{
    /// <summary>
    /// Thrown when a step of the add-cloud wizard cannot be done.
    /// </summary>
    public class BuildManagerException : System.Exception
    {
        public BuildManagerException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the account's plan does not allow dedicated build clouds.
    /// </summary>
    public class AccountPlanException : System.Exception
    {
        public AccountPlanException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the account already has a build cloud of that name.
    /// </summary>
    public class AccountCloudExistsException : System.Exception
    {
        public AccountCloudExistsException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when another account's cloud already uses the host group (its host authorization token).
    /// </summary>
    public class BuildCloudException : System.Exception
    {
        public BuildCloudException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when a host authorization token belongs to no build cloud.
    /// </summary>
    public class BuildCloudInvalidTokenException : System.Exception
    {
        public BuildCloudInvalidTokenException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when no build cloud service is registered for the cloud's type.
    /// </summary>
    public class BuildCloudProviderNotFoundException : System.Exception
    {
        public BuildCloudProviderNotFoundException(string message) : base(message) { }
    }
}
