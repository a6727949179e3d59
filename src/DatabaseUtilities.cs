using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Obrotro.MetaInstaller.Properties;
using System.Security;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Each public test opens its own connection to master, closes it and clears every connection
    /// pool before returning, so no pooled connection outlives a single check.
    /// </summary>
    public static class DatabaseUtilities
    {
        public enum TestDatabaseResult
        {
            InstanceFound,
            InstanceUnreachable,
            DatabaseDuplicated,
            UnknownError
        };

        private const string MasterDatabaseName = "master";

        /// <summary>
        /// Check whether database instance is formatted correctly and can be connected to with current user
        /// </summary>
        /// <param name="instanceName">The database instance FQDN</param>
        /// <param name="errorMessage">The out parameter for error message</param>
        /// <returns>A boolean indicating whether instance works fine</returns>
        public static bool TestInstance(string instanceName, out string errorMessage)
        {
            bool testResult = false;
            errorMessage = string.Empty;
            SqlConnection connection = null;
            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName);
                testResult = true;
            }
            catch (Exception e)
            {
                Log.TraceErr("Error {0} while testing database instance connectivity", e.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                // Clearing all pools drops cached connections, so the next test really opens a new
                // login instead of reusing one that was opened earlier.
                SqlConnection.ClearAllPools();
            }

            // Any failure, whether a bad instance name or a refused login, is reported with the
            // same unreachable message; the exception text only goes to the log.
            if (!testResult)
            {
                errorMessage = Resources.TestSRDatabaseErrorInstanceUnreachable;
            }

            return testResult;
        }

        /// <summary>
        /// Check whether database instance is reachable and SQL credentials is corret
        /// </summary>
        /// <param name="instanceName">The database instance FQDN</param>
        /// <param name="user">The username string</param>
        /// <param name="password">The password secure string</param>
        /// <param name="errorMessageForInstance">The out parameter for error message related to instance</param>
        /// <param name="errorMessageForCredential">The out parameter for error message related to userid/password</param>
        /// <returns>A boolean indicating whether instance works fine</returns>
        public static bool TestInstanceAndCredential(string instanceName, string user, SecureString password, out string errorMessageForInstance, out string errorMessageForCredential)
        {
            bool testResult = false;
            errorMessageForInstance = string.Empty;
            errorMessageForCredential = string.Empty;
            SqlConnection connection = null;
            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName, user, password);
                testResult = true;
            }
            catch (SqlException ex) when (ex.Number == 18456)
            {
                errorMessageForCredential = Resources.TestSRDatabaseErrorCredentialsIncorrect;
            }
            catch (Exception e)
            {
                Log.TraceErr("Error {0} while testing database instance connectivity", e.Message);
                errorMessageForInstance = Resources.TestSRDatabaseErrorInstanceUnreachable;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                SqlConnection.ClearAllPools();
            }

            // At most one of the two messages is set, and both stay empty on success.
            return testResult;
        }

        /// <summary>
        /// Check whether current/specified user has sufficient permission to create database/role on DB instance
        /// </summary>
        /// <param name="instanceName">The database instance FQDN</param>
        /// <param name="errorMessage">The out parameter for error message</param>
        /// <param name="user">The SQL username</param>
        /// <param name="password">The SQL password</param>
        /// <returns>A boolean indicating whether instance works fine</returns>
        public static bool TestUserPermission(string instanceName, out string errorMessage, string user = null, SecureString password = null)
        {
            bool testResult = false;
            errorMessage = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName, user, password);

                // Each IS_SRVROLEMEMBER returns 1 when the login has the role, 0 when it does not,
                // and NULL for an unknown role. The bitwise AND is 1 only when both roles are
                // held, for example 1 & 0 gives 0.
                using (SqlCommand dbCommand = CreateDirectCommand("SELECT (IS_SRVROLEMEMBER ('dbcreator')&IS_SRVROLEMEMBER ('securityadmin')) as result;", connection, null))
                {
                    // Without a user, the role check runs for the Windows identity of the current
                    // process.
                    testResult = GetFirstNumberFromReader(ExecuteReader(dbCommand)) == 1;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Error {0} while testing database user permission", e.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                SqlConnection.ClearAllPools();
            }

            // A query error and missing roles both give the same no-permission message.
            if (!testResult)
            {
                errorMessage = Resources.TestSRDatabaseErrorUserNoPermission;
            }

            return testResult;
        }

        /// <summary>
        /// Check whether database instance is reachable and has a database of given name
        /// </summary>
        /// <param name="instanceName">The database instance FQDN</param>
        /// <param name="databaseName">The database name</param>
        /// <param name="failoverPartner">DB instance fqdn if it supports mirror</param>
        /// <param name="errorMessage">The out parameter for error message</param>
        /// <param name="user">The SQL username</param>
        /// <param name="password">The SQL password</param>
        /// <returns>A boolean indicating whether instance works fine</returns>
        public static bool TestInstanceAndDatabase(string instanceName, string databaseName, out string failoverPartner, out string errorMessage, string user = null, SecureString password = null)
        {
            bool testResult = false;
            errorMessage = string.Empty;
            failoverPartner = string.Empty;
            SqlConnection connection = null;

            try
            {
                connection = OpenConnectionToMasterDatabase(instanceName, user, password);

                int numberOfDatabase = 0;
                // Counts only databases in the principal mirroring role. An unknown name makes
                // DB_ID return NULL, which matches no row, so the count is 0 and no partner is
                // read.
                using (SqlCommand dbCommand = CreateDirectCommand("select count(*) as number from sys.database_mirroring where mirroring_role = 1 and database_id = DB_ID(@databaseName);", connection, null))
                {
                    // A null name is sent as an empty string, which also matches no database.
                    dbCommand.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName ?? string.Empty;
                    numberOfDatabase = GetFirstNumberFromReader(ExecuteReader(dbCommand));
                }

                // The partner is read only when the database is a mirroring principal. Otherwise
                // failoverPartner stays empty.
                if (numberOfDatabase > 0)
                {
                    using (SqlCommand dbCommand = CreateDirectCommand("select mirroring_partner_instance from sys.database_mirroring where database_id = DB_ID(@databaseName);", connection, null))
                    {
                        dbCommand.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName ?? string.Empty;
                        failoverPartner = GetFirstStringFromReader(ExecuteReader(dbCommand));
                    }
                }

                // Success requires the queries to run and the database to exist.
                using (SqlCommand dbCommand = CreateDirectCommand("select case when DB_ID(@databaseName) is null then 0 else 1 end as number;", connection, null))
                {
                    dbCommand.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = databaseName ?? string.Empty;
                    testResult = GetFirstNumberFromReader(ExecuteReader(dbCommand)) == 1;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Error {0} while testing database instance and database connectivity", e.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                SqlConnection.ClearAllPools();
            }

            if (!testResult)
            {
                errorMessage = Resources.TestSRDatabaseErrorDatabaseNameIncorrect;
            }

            return testResult;
        }

        /// <summary>
        /// Open a SQL database connection on current database instance
        /// </summary>
        /// <param name="instanceName"> Database instance FQDN </param>
        /// <param name="user"> The SQL username </param>
        /// <param name="password"> The SQL password </param>
        /// <returns>The SQL database connection that should be closed by invoker</returns>
        private static SqlConnection OpenConnectionToMasterDatabase(string instanceName, string user = null, SecureString password = null)
        {
            SqlConnection connection = null;
            try
            {
                // An empty or null user selects Windows authentication; any other user selects SQL
                // authentication with the given password.
                if (!String.IsNullOrEmpty(user))
                {
                    // Connection String for SQL Authentication
                    SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder()
                    {
                        DataSource = instanceName,
                        InitialCatalog = MasterDatabaseName,
                        PersistSecurityInfo = false,
                        IntegratedSecurity = false
                    };

                    connection = new SqlConnection(connBuilder.ConnectionString);

                    // make it read only, 
                    password.MakeReadOnly(); 
                    // The credential is passed apart from the connection string, so the password
                    // never appears in ConnectionString.
                    connection.Credential = new SqlCredential(user, password);
                    connection.Open();
                }
                else
                {
                    // Connection String for Integrated Windows Authentication
                    SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder()
                    {
                        DataSource = instanceName,
                        InitialCatalog = MasterDatabaseName,
                        PersistSecurityInfo = true,
                        IntegratedSecurity = true
                    };
                    connection = new SqlConnection(connBuilder.ConnectionString);
                    connection.Open();
                }
            }
            catch (SqlException SqlEx) // To print the exception for debug
            {
                Log.TraceErr("OpenConnectionToMasterDatabase: SQL Open() Exception = {0}", SqlEx.ToString());
                throw;
            }
            catch (InvalidOperationException ex) // To print the exception for debug
            {
                Log.TraceErr("OpenConnectionToMasterDatabase: InvalidOperationException Open() Exception = {0}", ex.ToString());
                throw;
            }

            // The caller owns the open connection and must close it.
            return connection;
        }

        /// <summary>
        /// Get first number from SQL reader
        /// </summary>
        /// <param name="sqlReader">The SQL reader object</param>
        /// <returns>first number in the list of return value</returns>
        private static int GetFirstNumberFromReader(SqlDataReader sqlReader)
        {
            int result = 0;

            if (sqlReader != null)
            {
                try
                {
                    // Only the first row is read. With no rows the default stays 0, and the reader
                    // is closed even if GetInt32 throws, for example on NULL or on a non-int
                    // column.
                    while (sqlReader.Read())
                    {
                        result = sqlReader.GetInt32(0);
                        break;
                    }
                }
                finally
                {
                    sqlReader.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Get first string from SQL reader
        /// </summary>
        /// <param name="sqlReader">The SQL reader object</param>
        /// <returns>first string in the list of return value</returns>
        private static string GetFirstStringFromReader(SqlDataReader sqlReader)
        {
            string result = string.Empty;

            if (sqlReader != null)
            {
                try
                {
                    // With no rows the result stays empty. A NULL partner value makes GetString
                    // throw, and that failure fails the whole database test.
                    while (sqlReader.Read())
                    {
                        result = sqlReader.GetString(0);
                        break;
                    }
                }
                finally
                {
                    sqlReader.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Execute given SQL command and prepare the reader.
        /// </summary>
        /// <param name="dbCommand">The SQL command object</param>
        /// <returns>A SQL data reader object</returns>
        private static SqlDataReader ExecuteReader(SqlCommand dbCommand)
        {
            try
            {
                // Prepare is called before every execution. Each command in this class runs only
                // once.
                dbCommand.Prepare();
                return dbCommand.ExecuteReader();
            }
            catch (SqlException ex)
            {
                Log.TraceErr("Error {0} in ExecuteReader", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Create a direct command
        /// </summary>
        /// <param name="commandText">The command text</param>
        /// <param name="connection">Connection used for executing the transaction</param>
        /// <param name="transaction">Transaction to be executed</param>
        /// <returns>The command for direct execution</returns>
        private static SqlCommand CreateDirectCommand(string commandText, SqlConnection connection, SqlTransaction transaction)
        {
            try
            {
                SqlCommand command = new SqlCommand(commandText, connection);

                if (transaction != null)
                {
                    command.Transaction = transaction;
                }

                command.CommandType = CommandType.Text;
                // The timeout is in seconds, so 600 allows ten minutes per command.
                command.CommandTimeout = 600;
                return command;
            }
            catch (SqlException ex)
            {
                Log.TraceErr("Error {0} in ExecuteReader", ex.Message);
                throw;
            }
        }
    }
}
