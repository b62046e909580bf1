/*
 * An empty FluentResults Success type; UserCreatedSuccess derives from it and adds nothing.
 */
using System.Diagnostics.CodeAnalysis;
using FluentResults;

namespace Nexus.Retail.Shared.Results;

[ExcludeFromCodeCoverage]
public class CreatedSuccess : Success;
