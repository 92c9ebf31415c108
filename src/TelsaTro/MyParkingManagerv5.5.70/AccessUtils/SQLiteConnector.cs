/*
 * Runs raw SQL text against SQLite through Microsoft.Data.Sqlite, opening a new connection for
 * each call and disposing it before returning, so only the connection string is kept between
 * calls. GetFromSQLiteDB returns a select's rows as the single table of a new DataSet, and
 * addUpdateSQLiteDB runs a statement for its side effect. Neither one throws: each logs the query
 * and the exception through the shared logger and returns a failure value instead.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;
using static AccessUtils.AccessUtils;

namespace AccessUtils
{
    public class SQLiteConnector
    {
        private readonly string _connectionString;

        public SQLiteConnector(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DataSet GetFromSQLiteDB(string query)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                using (SqliteCommand command = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    DataSet data = new DataSet();
                    // Load reads the whole result set before the connection is disposed, so the
                    // returned DataSet stays usable afterwards.
                    data.Tables.Add().Load(command.ExecuteReader());
                    return data;
                }
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Error("Error executing SQLite select query!! ", ex);
                // Callers must check for null, which is the only sign of a failed select.
                return null;
            }
        }

        public int addUpdateSQLiteDB(string query)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(_connectionString))
                using (SqliteCommand command = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                    // 0 means success whatever number of rows the statement changed, and -1 below
                    // means it failed.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Error("Error executing SQLite query!! ", ex);
                return -1;
            }
        }
    }
}
