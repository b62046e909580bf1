/*
 * Provides static SQL Server helpers that share one lazily built connection string and one lazily
 * read command timeout. Init must set Server before ConnectionString is first read, because the
 * string is built once and cached. Each Execute helper either uses a connection the caller
 * supplies, opening it if needed and leaving it open, or creates its own from ConnectionString and
 * closes it in finally. A negative commandTimeout argument selects the shared CommandTimeout,
 * which is read from the settings table on first use.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

namespace PelreRex
{
    static class Sql
    {
        public static string Server;
        private static string _connectionString;
        /// <summary>
        /// Null becomes "local", and the input is trimmed and lowercased before the comparison, so
        /// " LOCAL" also matches. On Windows "local" maps to a named instance on this machine,
        /// elsewhere to localhost on port 1433. Any other value is stored lowercased as given.
        /// </summary>
        public static void Init(string server)
        {
            server = server ?? "local";
            server = server.Trim().ToLower();
            if (server == "local")
            {
                if (OperatingSystem.IsWindows())
                {
                    server = @".\xecutive";
                }
                else
                {
                    server = "localhost,1433";
                }
            }
            Server = server;
        }

        /// <summary>
        /// Built on first read from whatever Server holds at that moment and cached. A later Init
        /// call does not change a string that has already been built.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                if (_connectionString is null)
                {
                    SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                    sqlBuilder.DataSource = Server;
                    sqlBuilder.InitialCatalog = "master";
                    sqlBuilder.IntegratedSecurity = false;
                    sqlBuilder.UserID = "<db-user>";
                    sqlBuilder.Password = "<db-password>";
                    sqlBuilder.PersistSecurityInfo = false;
                    sqlBuilder.MultipleActiveResultSets = false;
                    sqlBuilder.ApplicationName = "PelreRex";
                    sqlBuilder.Pooling = true;
                    sqlBuilder.MaxPoolSize = 300;
                    sqlBuilder.TrustServerCertificate = true;
                    sqlBuilder.ConnectTimeout = 15;
                    sqlBuilder.ConnectRetryCount = 3;
                    sqlBuilder.ConnectRetryInterval = 5;
                    _connectionString = sqlBuilder.ConnectionString;
                }
                return _connectionString;
            }
        }

        /// <summary>
        /// -1 marks the value as not yet loaded. Every loaded value is zero or more, so the check
        /// below runs the query only once.
        /// </summary>
        static int _commandTimeout = -1;
        public static int CommandTimeout
        {
            get
            {
                if (_commandTimeout < 0)
                {
                    using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlConnection.Open();
                        sqlCommand.CommandText = "SELECT [set] FROM xecutive.dbo.setari WHERE par = 'CommTimeout' AND usr_id = 0";
                        sqlCommand.CommandType = CommandType.Text;

                        // A missing row makes ExecuteScalar return null, not DBNull, so it takes
                        // the first branch. Convert.ToInt32(null) gives 0, which SqlCommand treats
                        // as no time limit. A stored value of -5 is clamped to 0, and a NULL
                        // column gives 120.
                        var commandTimeout = sqlCommand.ExecuteScalar();
                        if (commandTimeout != DBNull.Value)
                        {
                            _commandTimeout = Math.Max(0, Convert.ToInt32(commandTimeout));
                        }
                        else
                        {
                            _commandTimeout = 120;
                        }
                    }
                }
                return _commandTimeout;
            }
        }

        /// <summary>
        /// Does not open the connection, so the caller must pass an open one. The caller owns the
        /// returned reader and must dispose it. A negative commandTimeout uses the shared
        /// CommandTimeout.
        /// </summary>
        public static SqlDataReader GetDataReader(SqlConnection sqlConnection, string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, int commandTimeout = -1)
        {
            using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
            {
                sqlCommand.CommandTimeout = (commandTimeout < 0) ? CommandTimeout : commandTimeout;
                sqlCommand.CommandType = commandType;
                sqlCommand.CommandText = query;
                if (parametri != null)
                {
                    sqlCommand.Parameters.AddRange(parametri);
                }
                return sqlCommand.ExecuteReader();
            }
        }

        public static DataTable ExecuteQuery(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            DataTable dataTable = new DataTable();
            SqlConnection localSqlConnection = null;
            try
            {
                // A supplied connection is used as is. Otherwise a new one is created here, and
                // only that one is closed in finally.
                localSqlConnection = (sqlConnection is not null) ? sqlConnection : new SqlConnection(ConnectionString);
                if (localSqlConnection.State != ConnectionState.Open)
                {
                    localSqlConnection.Open();
                }
                using (SqlCommand sqlCommand = localSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandTimeout = (commandTimeout < 0) ? CommandTimeout : commandTimeout;
                    sqlCommand.CommandType = commandType;
                    sqlCommand.CommandText = query;
                    if (parametri != null)
                    {
                        sqlCommand.Parameters.AddRange(parametri);
                    }
                    using (SqlDataReader dr = sqlCommand.ExecuteReader())
                    {
                        // DataTable.Load reads the first result set fully before the reader is
                        // disposed, so the table stays valid after the connection closes.
                        dataTable.Load(dr);
                    }
                }
            }
            finally
            {
                // Tests the argument rather than localSqlConnection, so a connection passed in by
                // the caller stays open for its own later use.
                if (sqlConnection is null)
                {
                    localSqlConnection?.Close();
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Converts the first column of the first row to T. DBNull and no rows both become null.
        /// For Nullable&lt;T&gt;, null returns null, and otherwise the value is converted to the
        /// underlying type: with T = int? and a bigint 7, t becomes int and the result is 7. For T
        /// = string, null stays null. For a non-nullable value type such as int, null makes
        /// Convert.ChangeType throw.
        /// </summary>
        public static T ExecuteScalar<T>(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            SqlConnection localSqlConnection = null;
            T result;
            try
            {
                localSqlConnection = (sqlConnection is not null) ? sqlConnection : new SqlConnection(ConnectionString);
                if (localSqlConnection.State != ConnectionState.Open)
                {
                    localSqlConnection.Open();
                }
                object val = null;
                using (SqlCommand sqlCommand = localSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandTimeout = (commandTimeout < 0) ? CommandTimeout : commandTimeout;
                    sqlCommand.CommandType = commandType;
                    sqlCommand.CommandText = query;
                    if (parametri != null)
                    {
                        sqlCommand.Parameters.AddRange(parametri);
                    }
                    val = sqlCommand.ExecuteScalar();
                }
                if (val == DBNull.Value)
                {
                    val = null;
                }
                Type t = typeof(T);
                Type u = Nullable.GetUnderlyingType(t);
                if (u is not null)
                {
                    if (val is null)
                    {
                        return (T)(object)null;
                    }
                    else
                    {
                        t = u;
                    }
                }
                // Invariant culture keeps string-to-number and string-to-date conversions the same
                // whatever the process culture is.
                result = (T)Convert.ChangeType(val, t, CultureInfo.InvariantCulture);
            }
            finally
            {
                if (sqlConnection is null)
                {
                    localSqlConnection?.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the count of rows affected as reported by SQL Server. A connection it created
        /// itself is closed even when the command throws.
        /// </summary>
        public static int ExecuteNonQuery(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            int result = 0;
            SqlConnection localSqlConnection = null;
            try
            {
                localSqlConnection = (sqlConnection is not null) ? sqlConnection : new SqlConnection(ConnectionString);
                if (localSqlConnection.State != ConnectionState.Open)
                {
                    localSqlConnection.Open();
                }
                using (SqlCommand sqlCommand = localSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandTimeout = (commandTimeout < 0) ? CommandTimeout : commandTimeout;
                    sqlCommand.CommandType = commandType;
                    sqlCommand.CommandText = query;
                    if (parametri != null)
                    {
                        sqlCommand.Parameters.AddRange(parametri);
                    }
                    result = sqlCommand.ExecuteNonQuery();
                }
            }
            finally
            {
                if (sqlConnection is null)
                {
                    localSqlConnection?.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// The connection is opened synchronously, and only the command execution is awaited.
        /// Ownership and timeout rules match ExecuteNonQuery.
        /// </summary>
        public static async Task<int> ExecuteNonQueryAsync(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            int result = 0;
            SqlConnection localSqlConnection = null;
            try
            {
                localSqlConnection = (sqlConnection is not null) ? sqlConnection : new SqlConnection(ConnectionString);
                if (localSqlConnection.State != ConnectionState.Open)
                {
                    localSqlConnection.Open();
                }
                using (SqlCommand sqlCommand = localSqlConnection.CreateCommand())
                {
                    sqlCommand.CommandTimeout = (commandTimeout < 0) ? CommandTimeout : commandTimeout;
                    sqlCommand.CommandType = commandType;
                    sqlCommand.CommandText = query;
                    if (parametri != null)
                    {
                        sqlCommand.Parameters.AddRange(parametri);
                    }
                    result = await sqlCommand.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                if (sqlConnection is null)
                {
                    localSqlConnection?.Close();
                }
            }
            return result;
        }
    }
}
