using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace Nexus.Retail.Shared.Utils
{
    /// <summary>
    /// Responsible for getting the location setting and converting it to the indicated type
    /// </summary>
    public static class GetLocationSetting
    {
        /// <summary>
        /// Parses the value for the indicated setting key and try to convert it to the indicated type
        /// </summary>
        /// <typeparam name="T">The type to convert to. It must be a struct</typeparam>
        /// <param name="settings">The list of settings</param>
        /// <param name="settingKey">The setting key</param>
        /// <returns>A nullable type T. It will be null if there was an exception/issue with parsing</returns>
        public static T? GetSettingValue<T>(List<Models.LocationSetting> settings, string settingKey) where T : struct
        {
            // A null or empty list gives null, the same as a missing key.
            if (settings == null || settings.Count == 0)
                return null;

            // Keys compare case-sensitively and only the first match counts, so duplicate keys
            // after it are ignored.
            var setting = settings.FirstOrDefault(s => s.SettingKey == settingKey);
            if (setting == null)
                return null;

            try
            {
                // Handling for string type
                if (typeof(T) == typeof(string))
                {
                    // Unreachable while T is constrained to struct, since string is not a value
                    // type.
                    return (T)(object)setting.Value;
                }
                // Handling for bool type
                if (typeof(T) == typeof(bool))
                {
                    // Only "true" or "false" in any casing parse; "1", "yes" or an empty value
                    // fall through to null.
                    if (bool.TryParse(setting.Value, out bool boolResult))
                        return (T)(object)boolResult;
                }
                // Handling for enum types
                if (typeof(T).IsEnum)
                {
                    // Parsing ignores case, and Enum.TryParse also accepts numeric text, so "2"
                    // maps to the member with value 2 even when none is defined.
                    if (Enum.TryParse(typeof(T), setting.Value, true, out object? enumResult))
                        return (T)enumResult;
                }
            }
            catch (Exception ex)
            {
                // Logs conversion failures instead of rethrowing, so callers only ever see null.
                Log.Error(ex, "Failed to convert setting value '{Value}' to type {Type} for key '{SettingKey}'.",
                    setting.Value, typeof(T).Name, settingKey);
            }

            // If none of the conversions succeeded, return null.
            return null;
        }
    }
}
