/*
 * An empty FluentResults Error type; AuthenticationNotAllowedError derives from it unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class ForbiddenError : Error;
