/*
 * An empty FluentResults Error type, left out of code-coverage reports.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class NotFoundError : Error;
