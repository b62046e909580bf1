namespace Nexus.AI.Recommendations.Infrastructure.Data;

/// <summary>
/// SQL Server application role that AppRoleDbConnectionInterceptor sets on each opened connection.
/// </summary>
public class AppRoleOptions
{
    public string? Name { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// sp_setapprole needs both a role name and its password.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrEmpty(Password);
}
