/*
 * Picks one localized string from a collection of entries keyed by country code. It tries the
 * culture's country code first, then the fallback code, and then the first entry with any
 * non-blank value. Both codes are cut to two upper-case letters, and the lookup ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nexus.Retail.Shared.Utils;

public static class LocalizationTextExtensions
{
    /// <summary>
    /// Returns null only when items is null or every selected value is blank. A blank preferred or
    /// fallback code skips that step. The sequence can be enumerated up to three times, so a lazy
    /// query runs again each time.
    /// </summary>
    public static string? GetLocalizedValue<T>(
        this IEnumerable<T>? items,
        string cultureCode,
        Func<T, string?> countryCodeSelector,
        Func<T, string?> valueSelector,
        string fallbackCountryCode = "RO")
    {
        if (items is null)
            return null;

        string? preferred = NormalizeCultureCode(cultureCode);
        string? fallback = NormalizeCultureCode(fallbackCountryCode);

        if (!string.IsNullOrWhiteSpace(preferred))
        {
            T? preferredItem = items.FirstOrDefault(i => string.Equals(countryCodeSelector(i), preferred, StringComparison.OrdinalIgnoreCase));
            string? preferredValue = preferredItem is null ? null : valueSelector(preferredItem);
            if (!string.IsNullOrWhiteSpace(preferredValue))
                return preferredValue;
        }

        // Skipped when the fallback equals the preferred code, because that search has already
        // failed.
        if (!string.IsNullOrWhiteSpace(fallback) && !string.Equals(fallback, preferred, StringComparison.OrdinalIgnoreCase))
        {
            T? fallbackItem = items.FirstOrDefault(i => string.Equals(countryCodeSelector(i), fallback, StringComparison.OrdinalIgnoreCase));
            string? fallbackValue = fallbackItem is null ? null : valueSelector(fallbackItem);
            if (!string.IsNullOrWhiteSpace(fallbackValue))
                return fallbackValue;
        }

        foreach (var item in items)
        {
            string? value = valueSelector(item);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Example: " en-US " becomes "en", then "EN", and "deu" becomes "DE". The selector's codes are
    /// not normalized, so entries must store the two-letter form to match.
    /// </summary>
    private static string? NormalizeCultureCode(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
            return null;

        string normalized = cultureCode.Trim();
        int separatorIndex = normalized.IndexOf('-');
        if (separatorIndex > 0)
            normalized = normalized[..separatorIndex];

        if (normalized.Length >= 2)
            normalized = normalized[..2];

        return string.IsNullOrWhiteSpace(normalized)
            ? null
            : normalized.ToUpperInvariant();
    }
}
