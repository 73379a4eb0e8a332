/*
 * Wraps ADO.NET calls for filling DataSets, running non-queries with or without a transaction, and
 * writing edited rows back. The write path goes in this order: read with the tableName overload of
 * ExecuteDataset, which leaves the connection open, then edit the rows. Next, begin a transaction
 * on that connection, call UpdateDataSet and commit. CreateCommand gives each command its type,
 * its parameters and, when one is passed, the transaction.
 */
using System.Data;
using System.Data.SqlClient;

namespace BRAVOVIA.SERVICE.COMMON.SQL
{
    public static class SqlHelper
    {
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlCommand cmd = CreateCommand(connection, null, commandType, commandText, commandParameters))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                // Detaches the caller's SqlParameter objects, since each may belong to only one
                // command's collection at a time, so they can be reused on another command.
                cmd.Parameters.Clear();
                return ds;
            }
        }

        /// <summary>
        /// Đọc dữ liệu vào bảng tableName, kết nối được mở và giữ mở để dùng tiếp (BeginTransaction)
        /// </summary>
        public static DataSet ExecuteDataset(SqlConnection connection, string query, string tableName)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            using (SqlDataAdapter da = new SqlDataAdapter(query, connection))
            {
                DataSet ds = new DataSet();
                da.Fill(ds, tableName);
                return ds;
            }
        }

        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            bool mustClose = connection.State != ConnectionState.Open;
            if (mustClose)
            {
                connection.Open();
            }
            try
            {
                using (SqlCommand cmd = CreateCommand(connection, null, commandType, commandText, commandParameters))
                {
                    // Returns the number of rows affected, or -1 for statements such as DDL or
                    // under SET NOCOUNT ON.
                    int result = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    return result;
                }
            }
            finally
            {
                if (mustClose)
                {
                    connection.Close();
                }
            }
        }

        public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // SqlClient refuses a command on a connection with a pending local transaction unless
            // the command carries that transaction; the transaction's connection must already be
            // open.
            using (SqlCommand cmd = CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters))
            {
                int result = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return result;
            }
        }

        /// <summary>
        /// Ghi các dòng thay đổi của bảng tableName về CSDL trong transaction
        /// </summary>
        public static void UpdateDataSet(string selectQuery, string tableName, DataSet dataSet, SqlTransaction transaction)
        {
            using (SqlCommand cmd = new SqlCommand(selectQuery, transaction.Connection, transaction))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            using (SqlCommandBuilder builder = new SqlCommandBuilder(da))
            {
                // Generated UPDATE and DELETE statements find rows by key alone, so changes others
                // made since the read are overwritten instead of raising a concurrency error. The
                // select must return a key column, or command generation fails.
                builder.ConflictOption = ConflictOption.OverwriteChanges;
                da.Update(dataSet, tableName);
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand(commandText, connection, transaction);
            cmd.CommandType = commandType;
            if (commandParameters != null)
            {
                cmd.Parameters.AddRange(commandParameters);
            }
            return cmd;
        }
    }
}
