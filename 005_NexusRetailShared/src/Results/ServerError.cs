/*
 * An empty FluentResults Error type; InternalServerError, and through it UserCreationFailedError,
 * derive from it.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class ServerError : Error;
