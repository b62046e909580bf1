/*
 * An empty subtype of ServerError; UserCreationFailedError derives from it in turn.
 */
using System.Diagnostics.CodeAnalysis;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class InternalServerError : ServerError;
