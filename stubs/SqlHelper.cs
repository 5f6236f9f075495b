// Stand-in for the MS_SQLAccess data access helper, which no registry serves: SqlHelper's
// ExecuteReader and ExecuteNonQuery over the real System.Data.SqlClient.
namespace MS_SQLAccess
{
    using System.Data;
    using System.Data.SqlClient;

    public sealed class SqlHelper
    {
        /// <summary>
        /// Runs the command on a new connection; closing the reader closes the connection.
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Close();
                throw;
            }
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandParameters).ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            command.Parameters.AddRange(commandParameters);
            return command;
        }
    }
}
