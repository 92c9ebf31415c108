/*
 * Starts one SQL Server stub on a free port when this class is first used; it is shared through a
 * static field, so it runs once per process. Other test classes get connection strings to it from
 * here. NewDatabase creates a uniquely named catalog through master and returns a DataLayer on it,
 * so no two tests share tables. The tests run the shared query steps in SQL Server mode and check
 * DataLayer's SqlCommand-based methods.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace DataLayer
{
    public class SqlServerModeTests
    {
        static readonly SqlServer.Server Server = new SqlServer.Server(0);

        /// <summary>
        /// The stub never checks User ID or Password, so any values connect.
        /// </summary>
        public static string Connection(string database) =>
            "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=" + database + ";User ID=sa;Password=x";

        public static DataLayer NewDatabase()
        {
            // The "N" format has no hyphens and the "T" makes the name start with a letter, so the
            // stub's \w+ pattern for CREATE DATABASE matches the whole name.
            string name = "T" + Guid.NewGuid().ToString("N");
            new DataLayer(Connection("master"), false, true, "5.5.70", "").InsertQuery("CREATE DATABASE " + name);
            return new DataLayer(Connection(name), false, true, "5.5.70", "");
        }

        [Fact]
        public void QueriesRunOnServer()
        {
            SQLiteModeTests.CheckQueries(NewDatabase());
        }

        [Fact]
        public void PreparedCommandsRun()
        {
            DataLayer data = NewDatabase();
            data.InsertQuery("CREATE TABLE Visitors (name nvarchar(50), photo varbinary(max))");

            SqlCommand insert = new SqlCommand("INSERT INTO Visitors VALUES (@name, @photo)");
            insert.Parameters.AddWithValue("@name", "Ana");
            insert.Parameters.AddWithValue("@photo", new byte[] { 1, 2, 3 });
            // insert has no connection of its own; ExecuteNonQuery runs it on the DataLayer's
            // database and returns the number of rows affected, 1 here, not a 0 or -1 status.
            Assert.Equal(1, data.ExecuteNonQuery(insert));
            Assert.Equal(new byte[] { 1, 2, 3 }, data.SelectQuery("SELECT photo FROM Visitors WHERE name = 'Ana'").Rows[0][0]);

            using (SqlConnection connection = new SqlConnection(Connection(data.GetDatabaseName())))
            {
                connection.Open();
                SqlCommand update = new SqlCommand("UPDATE Visitors SET name = @name WHERE name = 'Ana'", connection);
                update.Parameters.AddWithValue("@name", "Rui");
                Assert.Equal(0, data.InsertCommandQuery(update));
                // The first run renamed Ana to Rui, so the repeated update matches no row and gets
                // -1, where the first run got 0.
                Assert.Equal(-1, data.InsertCommandQuery(update));
            }
        }
    }
}
