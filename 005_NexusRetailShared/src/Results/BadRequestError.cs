/*
 * An empty FluentResults Error type, left out of code-coverage reports, which is told apart from
 * other errors only by its type.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class BadRequestError : Error;
