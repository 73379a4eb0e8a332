/*
 * Records the result of an e-mail send attempt on one DHOADON_EMAIL row. It stamps the send and
 * update times, the machine name and the service name, and adds one to the attempt counter. The
 * two UpdateEmail overloads run the same parameterized UPDATE and differ only in where it runs: on
 * a plain connection, or inside a caller's transaction so the write commits or rolls back with the
 * rest of that work.
 */
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.SQL;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    /// <summary>
    /// DB WRITER
    /// </summary>
    public static class DB_WRITER
    {
        /// <summary>
        /// Read once when the class is first used, so every update from this process writes the
        /// same host name into MAY_CAP_NHAT.
        /// </summary>
        private static readonly string ComputerName = Environment.MachineName;
        public static void UpdateEmail(string TEN_SERVICE, string DHOADON_EMAILID, string EMAIL_ISSEND, string EMAIL_ERRORSEND, SqlConnection conn)
        {
            try
            {
                // ISNULL counts a never-sent row as 0, so EMAIL_COUNTSEND goes from null to 1 and
                // from 3 to 4. Both timestamps come from the database server clock. An id that
                // matches no row makes the statement change nothing.
                string strSql = @"UPDATE DHOADON_EMAIL SET EMAIL_SENDTIME = GETDATE(), NGAY_CAP_NHAT=Getdate(),EMAIL_COUNTSEND = ISNULL(EMAIL_COUNTSEND, 0) + 1, EMAIL_ISSEND = @EMAIL_ISSEND, EMAIL_ERRORSEND = @EMAIL_ERRORSEND,MAY_CAP_NHAT=@MAY_CAP_NHAT, TEN_SERVICE=@TEN_SERVICE WHERE DHOADON_EMAILID = @DHOADON_EMAILID";

                SqlParameter[] arrParam = new SqlParameter[5];
                arrParam[0] = new SqlParameter("@EMAIL_ISSEND", EMAIL_ISSEND);
                arrParam[1] = new SqlParameter("@EMAIL_ERRORSEND", EMAIL_ERRORSEND);

                arrParam[2] = new SqlParameter("@MAY_CAP_NHAT", ComputerName);
                arrParam[3] = new SqlParameter("@TEN_SERVICE", TEN_SERVICE);

                arrParam[4] = new SqlParameter("@DHOADON_EMAILID", DHOADON_EMAILID);
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, strSql, arrParam);
            }
            catch (Exception ex)
            {
                // The failure is logged under the method name and then rethrown, so the caller
                // still sees it and decides whether to go on.
                ServiceCommon.LogError("UpdateEmail", ex);
                throw ex;
            }
        }
        public static void UpdateEmail(string TEN_SERVICE, string DHOADON_EMAILID, string EMAIL_ISSEND, string EMAIL_ERRORSEND, SqlTransaction transaction)
        {
            try
            {
                string strSql = @"UPDATE DHOADON_EMAIL SET EMAIL_SENDTIME = GETDATE(), NGAY_CAP_NHAT=Getdate(),EMAIL_COUNTSEND = ISNULL(EMAIL_COUNTSEND, 0) + 1, EMAIL_ISSEND = @EMAIL_ISSEND, EMAIL_ERRORSEND = @EMAIL_ERRORSEND,MAY_CAP_NHAT=@MAY_CAP_NHAT, TEN_SERVICE=@TEN_SERVICE WHERE DHOADON_EMAILID = @DHOADON_EMAILID";

                SqlParameter[] arrParam = new SqlParameter[5];
                arrParam[0] = new SqlParameter("@EMAIL_ISSEND", EMAIL_ISSEND);
                arrParam[1] = new SqlParameter("@EMAIL_ERRORSEND", EMAIL_ERRORSEND);

                arrParam[2] = new SqlParameter("@MAY_CAP_NHAT", ComputerName);
                arrParam[3] = new SqlParameter("@TEN_SERVICE", TEN_SERVICE);

                arrParam[4] = new SqlParameter("@DHOADON_EMAILID", DHOADON_EMAILID);
                // Runs on the transaction's own connection, and the caller commits or rolls back.
                SqlHelper.ExecuteNonQuery(transaction, CommandType.Text, strSql, arrParam);
            }
            catch (Exception ex)
            {
                ServiceCommon.LogError("UpdateEmail", ex);
                throw ex;
            }
        }
    }


}
