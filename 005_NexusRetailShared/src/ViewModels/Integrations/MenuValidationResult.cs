/*
 * Data shapes for a menu validation reply: a MemoryPack-serializable diagnostic entry, and a
 * result that holds status, verdict, messages, diagnostics and the raw and sent text.
 */
using System.Collections.Generic;
using System.Net;
using MemoryPack;

namespace Nexus.Retail.Shared.ViewModels.Integrations;

[MemoryPackable]
public sealed partial class MenuExportDiagnosticEntry
{
    public string Severity { get; init; } = "info";
    public string Category { get; init; } = string.Empty;
    public string? ProductId { get; init; }
    public string? ProductName { get; init; }
    public string? OptionId { get; init; }
    public string? OptionName { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class MenuValidationResult
{
    /// <summary>
    /// Defaults to InternalServerError with RequestSucceeded false, so a result built without these
    /// reads as a failed request. A null IsValid means there is no verdict.
    /// </summary>
    public HttpStatusCode StatusCode { get; init; } = HttpStatusCode.InternalServerError;
    public bool RequestSucceeded { get; init; }
    public bool? IsValid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = new List<string>();
    public IReadOnlyList<string> Warnings { get; init; } = new List<string>();
    public IReadOnlyList<MenuExportDiagnosticEntry> Diagnostics { get; init; } = new List<MenuExportDiagnosticEntry>();
    public string RawResponse { get; init; } = string.Empty;
    public string SerializedPayload { get; init; } = string.Empty;
}
