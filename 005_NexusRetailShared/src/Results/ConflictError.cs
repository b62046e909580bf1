/*
 * An empty FluentResults Error type; UserAlreadyExistsError derives from it unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class ConflictError : Error;
