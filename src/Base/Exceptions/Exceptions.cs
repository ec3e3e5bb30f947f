namespace Shared.Base.Exceptions;

/// <summary>
/// A remote operation failed for a reason the caller cannot mend.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The gateway holds no session for this client.
/// </summary>
public class SessionNotFoundException : Exception
{
    public SessionNotFoundException()
    {
    }
}

/// <summary>
/// A token the gateway rejected; TokenId names the token that was sent.
/// </summary>
public abstract class TokenRejectedException : Exception
{
    protected TokenRejectedException(string message, Exception innerException, string? tokenId) : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string? TokenId { get; }
}

public class ClaimsTokenInvalidException : TokenRejectedException
{
    public ClaimsTokenInvalidException(string message, Exception innerException, string? tokenId)
        : base(message, innerException, tokenId)
    {
    }
}

public class NewClaimsTokenRequiredException : TokenRejectedException
{
    public NewClaimsTokenRequiredException(string message, Exception innerException, string? tokenId)
        : base(message, innerException, tokenId)
    {
    }
}

public class NewEntitlementTokenRequiredException : TokenRejectedException
{
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string? tokenId)
        : base(message, innerException, tokenId)
    {
    }
}

/// <summary>
/// The gateway did not accept the device claims.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
