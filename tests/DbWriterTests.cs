/*
 * Checks that DB_WRITER.UpdateEmail writes a send result onto a DHOADON_EMAIL row in two cases:
 * when it is handed a plain SqlConnection, and when it is handed a SqlTransaction that is
 * committed afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using BRAVOVIA.SERVICE.MultipleInstanceService;
using Xunit;

namespace Tests
{
    [Collection("db")]
    public class DbWriterTests
    {
        [Fact]
        public void UpdateEmail_OnAConnectionAndInACommittedTransaction_WritesTheRow()
        {
            Db.Exec("INSERT INTO DHOADON_EMAIL (DHOADON_EMAILID, EMAIL_ISSEND, EMAIL_COUNTSEND) VALUES (9001, 0, 2)");
            Db.Exec("INSERT INTO DHOADON_EMAIL (DHOADON_EMAILID, EMAIL_ISSEND) VALUES (9002, 0)");

            using (SqlConnection conn = new SqlConnection(StandIn.ConnectionString))
            {
                // The connection has not been opened yet when this call is made, and the
                // assertions on row 9001 expect the update to have taken effect anyway.
                DB_WRITER.UpdateEmail("SVC-A", "9001", "1", "", conn);
                conn.Open();
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    DB_WRITER.UpdateEmail("SVC-B", "9002", "-1", "Lỗi gửi", tran);
                    tran.Commit();
                }
            }

            DataRow first = Db.Row("SELECT * FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = 9001");
            Assert.Equal(1, first["EMAIL_ISSEND"]);
            // EMAIL_COUNTSEND starts at 2 and is expected to be 3, so each call adds one. Row 9002
            // is inserted without a count and ends at 1.
            Assert.Equal(3, first["EMAIL_COUNTSEND"]);
            Assert.Equal("SVC-A", first["TEN_SERVICE"]);
            Assert.Equal(Environment.MachineName, first["MAY_CAP_NHAT"]);
            // The send time is only checked to fall within one minute of the current clock.
            Assert.True(DateTime.Now - (DateTime)first["EMAIL_SENDTIME"] < TimeSpan.FromMinutes(1));
            DataRow second = Db.Row("SELECT * FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = 9002");
            Assert.Equal(-1, second["EMAIL_ISSEND"]);
            Assert.Equal("Lỗi gửi", second["EMAIL_ERRORSEND"]);
            Assert.Equal(1, second["EMAIL_COUNTSEND"]);
            Assert.Equal("SVC-B", second["TEN_SERVICE"]);
        }
    }
}
