using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Nexus.AI.Recommendations.Infrastructure.Data;

/// <summary>
/// Convenience helpers for wiring the SQL application role interceptor into EF Core.
/// </summary>
public static class DbContextOptionsBuilderExtensions
{
    private const string RoleNameKey = "sql-approle-name";
    private const string RolePasswordKey = "sql-approle-password";

    /// <summary>
    /// Configures the context to switch to the configured SQL application role for the lifetime
    /// of each opened connection.
    /// </summary>
    /// <param name="builder">The active EF Core options builder.</param>
    /// <param name="configuration">Configuration source containing ROLE settings.</param>
    public static DbContextOptionsBuilder UseAppRole(this DbContextOptionsBuilder builder, IConfiguration? configuration)
    {
        if (configuration == null)
        {
            // With no configuration no interceptor is added, and the builder is returned
            // unchanged.
            return builder;
        }

        // Missing keys read as null, which leaves the options unconfigured so no interceptor is
        // added.
        var roleName = configuration[RoleNameKey];
        var rolePassword = configuration[RolePasswordKey];

        return builder.UseAppRole(roleName, rolePassword);
    }

    /// <summary>
    /// Configures the context to switch to the configured SQL application role for the lifetime
    /// of each opened connection.
    /// </summary>
    /// <param name="builder">The active EF Core options builder.</param>
    /// <param name="configuration">Configuration source containing ROLE settings.</param>
    public static DbContextOptionsBuilder<TContext> UseAppRole<TContext>(
        this DbContextOptionsBuilder<TContext> builder,
        IConfiguration? configuration)
        where TContext : DbContext
    {
        // Casts to the non-generic builder so the shared overload does the work and the typed
        // builder is returned for chaining.
        _ = ((DbContextOptionsBuilder)builder).UseAppRole(configuration);
        return builder;
    }

    /// <summary>
    /// Configures the context to switch to the supplied SQL application role for the lifetime
    /// of each opened connection.
    /// </summary>
    /// <param name="builder">The active EF Core options builder.</param>
    /// <param name="roleName">Configured application role name.</param>
    /// <param name="rolePassword">Password used when activating the role.</param>
    public static DbContextOptionsBuilder UseAppRole(
        this DbContextOptionsBuilder builder,
        string? roleName,
        string? rolePassword)
    {
        var options = new AppRoleOptions
        {
            Name = roleName?.Trim(),
            Password = rolePassword
        };

        // Skipping the interceptor when the options are incomplete avoids an sp_setapprole call on
        // every open that could only fail.
        if (!options.IsConfigured)
        {
            return builder;
        }

        // Each call creates its own interceptor with its own cookie table; calling UseAppRole
        // twice registers two interceptors.
        var interceptor = new AppRoleDbConnectionInterceptor(
            Microsoft.Extensions.Options.Options.Create(options));

        builder.AddInterceptors(interceptor);
        return builder;
    }

    /// <summary>
    /// Configures the context to switch to the supplied SQL application role for the lifetime
    /// of each opened connection.
    /// </summary>
    /// <param name="builder">The active EF Core options builder.</param>
    /// <param name="roleName">Configured application role name.</param>
    /// <param name="rolePassword">Password used when activating the role.</param>
    public static DbContextOptionsBuilder<TContext> UseAppRole<TContext>(
        this DbContextOptionsBuilder<TContext> builder,
        string? roleName,
        string? rolePassword)
        where TContext : DbContext
    {
        _ = ((DbContextOptionsBuilder)builder).UseAppRole(roleName, rolePassword);
        return builder;
    }
}
