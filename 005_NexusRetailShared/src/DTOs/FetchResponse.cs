/*
 * Positional record that pairs a success flag with an integer status and compares instances by
 * value.
 */
namespace Nexus.Retail.Shared.DTOs;

public record FetchResponse(bool Success, int Status);
