/*
 * Switches each EF Core connection into a SQL Server application role right after it opens and
 * switches it back just before it closes. On open, a sp_setapprole call asks for a cookie, which
 * is kept per connection in a weak table. On closing, that cookie is passed to sp_unsetapprole
 * while the session is still open, and the closed and disposed hooks drop the entry. When a call
 * fails with SQL error 596, the set path closes the connection, clears its pool, reopens it and
 * tries once more, while the unset path only closes the connection and clears the pool. Every step
 * is skipped unless the options report IsConfigured, and each sync hook has an async twin that
 * follows the same order.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Options;

namespace Nexus.AI.Recommendations.Infrastructure.Data;

/// <summary>
/// Activates and deactivates a SQL Server application role around EF Core connections.
/// </summary>
public sealed class AppRoleDbConnectionInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// Read once in the constructor. Name and Password feed sp_setapprole, and IsConfigured gates
    /// every set and unset path.
    /// </summary>
    private readonly AppRoleOptions _options;
    /// <summary>
    /// Maps each open connection to the cookie returned by sp_setapprole. The table holds its keys
    /// weakly, so an entry never keeps a connection alive. Its Add throws on an existing key, which
    /// is why callers remove first.
    /// </summary>
    private readonly ConditionalWeakTable<DbConnection, byte[]> _connectionCookies = new();

    public AppRoleDbConnectionInterceptor(IOptions<AppRoleOptions> options)
    {
        _options = options.Value;
    }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        // The base call runs first, so the role is set only once EF has finished opening the
        // connection.
        base.ConnectionOpened(connection, eventData);
        ApplyAppRole(connection);
    }

    public override async Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
        await ApplyAppRoleAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    public override InterceptionResult ConnectionClosing(
        DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result)
    {
        var interceptionResult = base.ConnectionClosing(connection, eventData, result);
        // Unsetting happens in the closing hook rather than after close because sp_unsetapprole
        // needs the session still open. The base result is returned unchanged, so EF still goes on
        // to close the connection.
        TryUnsetAppRole(connection);
        return interceptionResult;
    }

    public override async ValueTask<InterceptionResult> ConnectionClosingAsync(
        DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result)
    {
        var interceptionResult = await base.ConnectionClosingAsync(connection, eventData, result).ConfigureAwait(false);
        // ConnectionClosingAsync receives no token, so the unset runs with CancellationToken.None.
        await TryUnsetAppRoleAsync(connection).ConfigureAwait(false);
        return interceptionResult;
    }

    public override void ConnectionClosed(DbConnection connection, ConnectionEndEventData eventData)
    {
        // Drops any cookie left behind, for example when the closing hook skipped the unset
        // because the connection was no longer open. Removing a missing key is harmless.
        _connectionCookies.Remove(connection);
        base.ConnectionClosed(connection, eventData);
    }

    public override Task ConnectionClosedAsync(DbConnection connection, ConnectionEndEventData eventData)
    {
        _connectionCookies.Remove(connection);
        return base.ConnectionClosedAsync(connection, eventData);
    }

    public override void ConnectionDisposed(DbConnection connection, ConnectionEndEventData eventData)
    {
        // Disposal can arrive without a closing hook, so the entry is dropped here too.
        _connectionCookies.Remove(connection);
        base.ConnectionDisposed(connection, eventData);
    }

    public override Task ConnectionDisposedAsync(DbConnection connection, ConnectionEndEventData eventData)
    {
        _connectionCookies.Remove(connection);
        return base.ConnectionDisposedAsync(connection, eventData);
    }

    private void ApplyAppRole(DbConnection connection)
    {
        if (!ShouldSetAppRole())
        {
            return;
        }

        // Only a non-empty cookie is stored. A null from ExtractCookie leaves no entry, so the
        // later unset is skipped for this connection.
        var cookie = ExecuteWithRetry(connection);
        if (cookie is { Length: > 0 })
        {
            // Remove before Add because the same connection object can be reopened while still
            // holding a cookie from an earlier open.
            _connectionCookies.Remove(connection);
            _connectionCookies.Add(connection, cookie);
        }
    }

    private async Task ApplyAppRoleAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        if (!ShouldSetAppRole())
        {
            return;
        }

        var cookie = await ExecuteWithRetryAsync(connection, cancellationToken).ConfigureAwait(false);
        if (cookie is { Length: > 0 })
        {
            _connectionCookies.Remove(connection);
            _connectionCookies.Add(connection, cookie);
        }
    }

    /// <summary>
    /// Three guards run in order: options configured, connection open, and a non-empty cookie
    /// stored for this connection. Any failed guard returns without contacting the server.
    /// </summary>
    private void TryUnsetAppRole(DbConnection connection)
    {
        if (!ShouldSetAppRole())
        {
            return;
        }

        // A broken or already closed connection cannot run sp_unsetapprole, so it is left to the
        // Closed and Disposed hooks to clean up.
        if (connection.State != ConnectionState.Open)
        {
            return;
        }

        if (!_connectionCookies.TryGetValue(connection, out var cookie) || cookie is not { Length: > 0 })
        {
            return;
        }

        try
        {
            ExecuteUnset(connection, cookie);
        }
        finally
        {
            // The entry is removed even if ExecuteUnset throws, so a failed unset does not leave
            // the old cookie behind.
            _connectionCookies.Remove(connection);
        }
    }

    private async Task TryUnsetAppRoleAsync(DbConnection connection)
    {
        if (!ShouldSetAppRole())
        {
            return;
        }

        if (connection.State != ConnectionState.Open)
        {
            return;
        }

        if (!_connectionCookies.TryGetValue(connection, out var cookie) || cookie is not { Length: > 0 })
        {
            return;
        }

        try
        {
            await ExecuteUnsetAsync(connection, cookie, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _connectionCookies.Remove(connection);
        }
    }

    /// <summary>
    /// This is the single gate for every set and unset path. When it is false, the interceptor only
    /// drops cookie entries.
    /// </summary>
    private bool ShouldSetAppRole() => _options.IsConfigured;

    /// <summary>
    /// A fresh command is built on each call, so the retry path gets clean parameters on the
    /// reopened connection.
    /// </summary>
    private DbCommand BuildSetCommand(DbConnection connection)
    {
        var command = connection.CreateCommand();
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = "sp_setapprole";

        var roleNameParameter = command.CreateParameter();
        roleNameParameter.ParameterName = "@rolename";
        roleNameParameter.DbType = DbType.String;
        roleNameParameter.Value = _options.Name;
        _ = command.Parameters.Add(roleNameParameter);

        var passwordParameter = command.CreateParameter();
        passwordParameter.ParameterName = "@password";
        passwordParameter.DbType = DbType.String;
        passwordParameter.Value = _options.Password;
        _ = command.Parameters.Add(passwordParameter);

        var encryptParameter = command.CreateParameter();
        encryptParameter.ParameterName = "@encrypt";
        encryptParameter.DbType = DbType.String;
        encryptParameter.Value = "none";
        _ = command.Parameters.Add(encryptParameter);

        var createCookieParameter = command.CreateParameter();
        createCookieParameter.ParameterName = "@fCreateCookie";
        createCookieParameter.DbType = DbType.Boolean;
        // Asking for a cookie is what lets sp_unsetapprole restore the original security context
        // later on this same session.
        createCookieParameter.Value = true;
        _ = command.Parameters.Add(createCookieParameter);

        var cookieParameter = command.CreateParameter();
        cookieParameter.ParameterName = "@cookie";
        cookieParameter.DbType = DbType.Binary;
        cookieParameter.Direction = ParameterDirection.Output;
        // The 8000-byte output size gives the server room to write the cookie, which ExtractCookie
        // reads after execution.
        cookieParameter.Size = 8000;
        _ = command.Parameters.Add(cookieParameter);

        return command;
    }

    private static DbCommand BuildUnsetCommand(DbConnection connection, byte[] cookie)
    {
        var command = connection.CreateCommand();
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = "sp_unsetapprole";

        var cookieParameter = command.CreateParameter();
        cookieParameter.ParameterName = "@cookie";
        cookieParameter.DbType = DbType.Binary;
        cookieParameter.Direction = ParameterDirection.Input;
        // Size follows the stored cookie length, so the whole array is sent.
        cookieParameter.Size = cookie.Length == 0 ? 8000 : cookie.Length;
        cookieParameter.Value = cookie;
        _ = command.Parameters.Add(cookieParameter);

        return command;
    }

    private byte[]? ExecuteWithRetry(DbConnection connection)
    {
        try
        {
            using var command = BuildSetCommand(connection);
            _ = command.ExecuteNonQuery();
            // The cookie is read only after execution because output parameters are filled once
            // the call completes.
            return ExtractCookie(command);
        }
        catch (SqlException ex) when (ex.Number == 596)
        {
            // On error 596, the connection is closed, its pool cleared and the connection
            // reopened, then a rebuilt command runs once more. Any failure of this second attempt
            // propagates out of the open hook.
            RecoverKilledSession(connection);
            using var retryCommand = BuildSetCommand(connection);
            _ = retryCommand.ExecuteNonQuery();
            return ExtractCookie(retryCommand);
        }
    }

    private async Task<byte[]?> ExecuteWithRetryAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            using var command = BuildSetCommand(connection);
            _ = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return ExtractCookie(command);
        }
        catch (SqlException ex) when (ex.Number == 596)
        {
            // This is the same single-retry recovery as the sync path, with the caller's token
            // passed to both attempts and to the reopen.
            await RecoverKilledSessionAsync(connection, cancellationToken).ConfigureAwait(false);
            using var retryCommand = BuildSetCommand(connection);
            _ = await retryCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return ExtractCookie(retryCommand);
        }
    }

    private static void ExecuteUnset(DbConnection connection, byte[] cookie)
    {
        using var command = BuildUnsetCommand(connection, cookie);

        try
        {
            _ = command.ExecuteNonQuery();
        }
        catch (SqlException ex) when (ex.Number == 596)
        {
            // Error 596 during unset is absorbed: the connection is closed and its pool cleared,
            // and the closing hook returns normally. Other exceptions still propagate.
            HandleKilledSessionOnUnset(connection);
        }
    }

    private static async Task ExecuteUnsetAsync(DbConnection connection, byte[] cookie, CancellationToken cancellationToken)
    {
        using var command = BuildUnsetCommand(connection, cookie);

        try
        {
            _ = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException ex) when (ex.Number == 596)
        {
            HandleKilledSessionOnUnset(connection);
        }
    }

    private static void ClearConnectionPool(DbConnection connection)
    {
        // Only SqlConnection has a pool to clear, so other connection types pass through
        // untouched.
        if (connection is SqlConnection sqlConnection)
        {
            // ClearPool discards the pooled connections that share this connection's pool, so they
            // are not handed out again.
            SqlConnection.ClearPool(sqlConnection);
        }
    }

    private static void RecoverKilledSession(DbConnection connection)
    {
        // Recovery needs SqlConnection for the pool clear and reopen, so any other type fails with
        // InvalidOperationException instead of being retried.
        if (connection is not SqlConnection sqlConnection)
        {
            throw new InvalidOperationException("Application role interceptor expects a SqlConnection instance.");
        }

        try
        {
            // Close can itself fail on a dropped link. That DbException is ignored so that the
            // pool clear and reopen still run.
            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }
        catch (DbException)
        {
            // Best-effort close; ignore network disconnects.
        }

        // Clearing the pool before Open makes the reopen take a new physical connection rather
        // than the one that failed.
        ClearConnectionPool(connection);
        sqlConnection.Open();
    }

    private static async Task RecoverKilledSessionAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        if (connection is not SqlConnection sqlConnection)
        {
            throw new InvalidOperationException("Application role interceptor expects a SqlConnection instance.");
        }

        try
        {
            if (connection.State != ConnectionState.Closed)
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
        }
        catch (DbException)
        {
            // Best-effort close; ignore network disconnects.
        }

        ClearConnectionPool(connection);
        // The reopen honours the caller's token, while the close before it takes none.
        await sqlConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    private static byte[]? ExtractCookie(DbCommand command)
    {
        // Returns null when the parameter is absent, when its value is not a byte array (such as
        // DBNull), or when the array is empty. Callers treat null as no cookie.
        if (!command.Parameters.Contains("@cookie"))
        {
            return null;
        }

        var value = command.Parameters["@cookie"].Value;
        return value is byte[] cookie && cookie.Length > 0 ? cookie : null;
    }

    /// <summary>
    /// Unlike the set path, nothing is reopened here, because the connection is on its way to being
    /// closed anyway. Only the close and the pool clear are needed.
    /// </summary>
    private static void HandleKilledSessionOnUnset(DbConnection connection)
    {
        try
        {
            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }
        catch (DbException)
        {
            // Ignore close failures when underlying session no longer exists.
        }

        ClearConnectionPool(connection);
    }
}
