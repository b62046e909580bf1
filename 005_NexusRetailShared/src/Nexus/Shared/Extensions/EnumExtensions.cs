using System.ComponentModel;
using System.Reflection;

namespace Nexus.Shared.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The [Description] text of the enum value, or its name when it has none.
    /// </summary>
    public static string ToDescriptionString(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }
}
