// Stand-in for SqlHelper of Microsoft's Data Access Application Block (Microsoft.ApplicationBlocks.Data),
// which no registry here serves: only the two members that DataLayer calls.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
        {
            DataSet data = new DataSet();
            using (SqlCommand command = Prepare(connection, commandType, commandText))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(data);
            }
            return data;
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText)
        {
            using (SqlCommand command = Prepare(connection, commandType, commandText))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static SqlCommand Prepare(SqlConnection connection, CommandType commandType, string commandText)
        {
            // Unlike the library's SqlHelper, which closes a connection again if it had to open
            // it, this stub leaves that connection open.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return new SqlCommand(commandText, connection) { CommandType = commandType };
        }
    }
}
