using FluentResults;

namespace Nexus.Retail.Shared.Results;

/// <summary>
/// Error definitions for authentication operations.
/// </summary>

/// <summary>
/// Error thrown when invalid credentials are provided during authentication.
/// </summary>
public class InvalidAuthenticationError : UnauthorizedError { }

/// <summary>
/// Error thrown when authentication is not allowed for the user.
/// </summary>
public class AuthenticationNotAllowedError : ForbiddenError { }

/// <summary>
/// Error thrown when an invalid token is provided.
/// </summary>
public class InvalidTokenError : UnauthorizedError { }

/// <summary>
/// Error thrown when rate limit is exceeded for authentication attempts.
/// </summary>
public class RateLimitExceededError : TooManyRequestsError { }

/// <summary>
/// Success result when a new user account has been created.
/// </summary>
public class UserCreatedSuccess : CreatedSuccess { }
