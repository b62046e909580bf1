namespace Nexus.Retail.Shared.Results;

/// <summary>
/// Error definitions for user registration operations.
/// </summary>

/// <summary>
/// Error thrown when attempting to register with an email that already exists.
/// </summary>
public class UserAlreadyExistsError : ConflictError { }

/// <summary>
/// Error thrown when user creation fails during registration.
/// </summary>
public class UserCreationFailedError : InternalServerError { }
