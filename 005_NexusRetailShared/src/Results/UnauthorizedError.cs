/*
 * An empty FluentResults Error type; InvalidAuthenticationError and InvalidTokenError both derive
 * from it.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class UnauthorizedError : Error;
