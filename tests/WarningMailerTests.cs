/*
 * Tests two warning mailers and the address-file loader. SmtpSink captures what is sent, and Db
 * seeds units and invoice or registration rows before each run. Each mail test sets up units and
 * rows, builds a config through Config, calls SendEmail, then checks the captured MimeMessage or
 * the day's log. The last test writes and deletes the address file itself. The "db" collection
 * stops xUnit from running these tests in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BRAVOVIA.SERVICE;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.MultipleInstanceService;
using MimeKit;
using Xunit;

namespace Tests
{
    [Collection("db")]
    public class WarningMailerTests
    {
        /// <summary>
        /// Builds on Db.Config for a semicolon-separated list of tax codes. It turns sending on,
        /// sets the To and Cc recipients, and sets a window of 2 days back and 30 days ahead, which
        /// the certificate test relies on.
        /// </summary>
        private static EINVSERVICEConfig Config(string taxCodes)
        {
            EINVSERVICEConfig config = Db.Config(taxCodes);
            config.ConfigToken.IsSendMail = true;
            config.ConfigToken.email = "vanhanh@example.com";
            config.ConfigToken.ccEmail = "giamsat@example.com";
            config.ConfigToken.beforeDate = 2;
            config.ConfigToken.afterDate = 30;
            return config;
        }

        [Fact]
        public void CanhBaoTruyenNhan_SendsOneMessageWithALinePerSellerAndTheDetailFile()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                // The unit is given the sink's port so the mail is delivered to the sink.
                Db.Unit(3101, "0300000001", smtp.Port);
                // Seller 0300000001 has one error row (-1) and one unsent row (0). Seller
                // 0300000002 has -1 and 9, and status 9 appears in neither count. Only 0300000001
                // is configured, yet the checks below expect a line for 0300000002 too.
                Db.Exec("INSERT INTO DHOADON (DHOADONID, BEN_BAN_MA_DV, TRANG_THAI_TRUYEN_NHAN, THONG_BAO_TRUYEN_NHAN) VALUES"
                    + " (3101, '0300000001', -1, N'Sai chữ ký'), (3102, '0300000001', 0, NULL), (3103, '0300000002', -1, N'Sai MST'), (3104, '0300000002', 9, NULL)");

                new EMAIL_CANH_BAO_TRUYEN_NHAN(Config("0300000001"), new Logger(ServiceType.Email, true)).SendEmail();

                MimeMessage mail = smtp.Received().Single();
                Assert.Equal("CẢNH BÁO TRUYỀN NHẬN DỮ LIỆU.", mail.Subject);
                Assert.Equal("vanhanh@example.com", mail.To.Mailboxes.Single().Address);
                Assert.Equal(new[] { "giamsat@example.com", "monitor@mail.example" }, mail.Cc.Mailboxes.Select(m => m.Address));
                // Body lines start with a space and end with Environment.NewLine, while Detail.txt
                // lines end with a literal \r\n.
                Assert.Contains(" Mst: 0300000001 số hóa đơn lỗi: 1 số hóa đơn chưa gửi: 1" + Environment.NewLine, mail.TextBody);
                Assert.Contains(" Mst: 0300000002 số hóa đơn lỗi: 1 số hóa đơn chưa gửi: 0" + Environment.NewLine, mail.TextBody);
                string detail = Encoding.UTF8.GetString(Db.Attachment(mail, "Detail.txt"));
                Assert.Contains(" ID: 3101 trạng thái lỗi: -1 chi tiết lỗi: Sai chữ ký\r\n", detail);
                Assert.Contains(" ID: 3102 trạng thái lỗi: 0 chi tiết lỗi: \r\n", detail);
                Assert.Contains(" ID: 3103 trạng thái lỗi: -1 chi tiết lỗi: Sai MST\r\n", detail);
                Assert.DoesNotContain(" ID: 3104 ", detail);
                // Sending must leave SSL 3 off in the process-wide protocol setting.
                Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
            }
        }

        [Fact]
        public void TokenExpire_ListsTheLatestAcceptedRegistrationsCertificatesInsideTheWindow()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(3201, "0300000011", smtp.Port);
                Db.Unit(3202, "0300000012", smtp.Port);
                // Port 1 is not the sink, so this unit's mail, if any, never arrives. It is listed
                // first in the config, so the single received mail also shows the run went on past
                // it.
                Db.Unit(3203, "0300000013", 1);
                DateTime today = DateTime.Today;
                // For 0300000011 the latest registration with status 9 is 3202, from a year ago.
                // 3201 is older and 3203 has status 1, so CU-DANG-KY and CHUA-CHAP-NHAN are left
                // out.
                Db.Exec("INSERT INTO DDKSD_VOI_CQTHUE (DDKSD_VOI_CQTHUEID, MA_DV, TRANG_THAI_TRUYEN_NHAN, NGAY_THONG_BAO_THUE_CHAP_NHAN) VALUES"
                    + " (3201, '0300000011', 9, @p0), (3202, '0300000011', 9, @p1), (3203, '0300000011', 1, @p2), (3204, '0300000012', 9, @p1), (3205, '0300000013', 9, @p1)",
                    today.AddYears(-2), today.AddYears(-1), today);
                // Against the window of -2 to +30 days: -1 and 29 are kept, while -3 and 31 fall
                // outside. 0300000012's 40 days is outside, so that unit gets no listing.
                Db.Exec("INSERT INTO DDKSD_VOI_CQTHUE_CHUNGTHUSO (DDKSD_VOI_CQTHUE_CHUNGTHUSOID, DDKSD_VOI_CQTHUEID, SERI, DEN_NGAY) VALUES"
                    + " (1, 3201, 'CU-DANG-KY', @p0), (2, 3202, 'HET-HOM-QUA', @p1), (3, 3202, 'HET-3-NGAY', @p2), (4, 3202, 'CON-29-NGAY', @p3),"
                    + " (5, 3202, 'CON-31-NGAY', @p4), (6, 3203, 'CHUA-CHAP-NHAN', @p0), (7, 3204, 'DV2-CON-40-NGAY', @p5), (8, 3205, 'DV3-CON-29-NGAY', @p3)",
                    today.AddDays(10), today.AddDays(-1), today.AddDays(-3), today.AddDays(29), today.AddDays(31), today.AddDays(40));

                new EMAIL_TOKEN_EXPIRE(Config("0300000013;0300000011;0300000012"), new Logger(ServiceType.Email, true)).SendEmail();

                MimeMessage mail = smtp.Received().Single();
                Assert.Equal("THÔNG BÁO GIA HẠN CHỨNG THƯ SỐ.", mail.Subject);
                Assert.Equal("giamsat@example.com,monitor@mail.example", string.Join(",", mail.Cc.Mailboxes.Select(m => m.Address)));
                // The first Seri line starts with two spaces and later ones with one. Dates use
                // dd-MM-yyyy.
                Assert.Equal("Mst 0300000011 có cks sắp hết hạn cần gia hạn để đảm bảo không gián đoạn quá trình xuất hóa đơn. " + Environment.NewLine
                    + "  Seri: HET-HOM-QUA ngày hết hạn: " + today.AddDays(-1).ToString("dd-MM-yyyy") + Environment.NewLine
                    + " Seri: CON-29-NGAY ngày hết hạn: " + today.AddDays(29).ToString("dd-MM-yyyy") + Environment.NewLine, mail.TextBody);
            }
        }

        [Fact]
        public void WarningMailers_WhenIsSendMailIsFalse_SendNothingAndSaySo()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(3301, "0300000021", smtp.Port);
                EINVSERVICEConfig config = Config("0300000021");
                // This overrides the true that Config sets.
                config.ConfigToken.IsSendMail = false;

                new EMAIL_CANH_BAO_TRUYEN_NHAN(config, new Logger(ServiceType.Email, true)).SendEmail();
                new EMAIL_TOKEN_EXPIRE(config, new Logger(ServiceType.Email, true)).SendEmail();

                Assert.Empty(smtp.Received());
                // Each mailer should log why it skipped, in the day's Log/Email_yyyyMMdd.log
                // beside the test binaries.
                string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Email_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                Assert.Contains("Khong cau hinh gui canh bao truyen nhan >>>", log);
                Assert.Contains("Khong cau hinh gui canh bao CKS >>>", log);
            }
        }

        [Fact]
        public void LoadEmailddress_ReadsTheAddressFileBesideTheExe_OrGivesNull()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config_email_Addresss.xml");
            File.WriteAllText(file, "<Addresses><Address><Email>a@example.com</Email></Address><Address><Email>b@example.com</Email></Address></Addresses>");
            try
            {
                // Each Address element becomes one row of the "Address" table, read in file order.
                Assert.Equal(new[] { "a@example.com", "b@example.com" }, ServiceCommon.LoadEmailddress().Tables["Address"].Rows.Cast<System.Data.DataRow>().Select(r => r["Email"]));
            }
            finally
            {
                // The file is removed even if the assert fails, which also sets up the
                // missing-file check below.
                File.Delete(file);
            }
            // With no file present, the loader gives null rather than throwing.
            Assert.Null(ServiceCommon.LoadEmailddress());
        }
    }
}
