using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.ConfigService;
using BRAVOVIA.SERVICE.MultipleInstanceService;
using MimeKit;
using Xunit;

namespace Tests
{
    [Collection("db")]
    public class EmailSenderTests
    {
        private static void Send(EINVSERVICEConfig config)
        {
            new EMAIL_SENDER(config, new Logger(ServiceType.SendEmail, true)).SendEmail();
        }

        private static DataRow EmailRow(long id)
        {
            return Db.Row("SELECT * FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = " + id);
        }

        [Fact]
        public void SendEmail_V2BySmtp_SendsTheInvoiceAndMarksTheRowSent()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(101, "0100000101", smtp.Port, ", EMAIL_SUBJECT, EMAIL_TEMPLATE_FILE, EMAIL_TEMPLATE_DATA",
                    "HĐ {SO_HOA_DON} của {BEN_BAN_TEN_DV}", "mau.html", "<p>Số {SO_HOA_DON}, ngày {NGAY_HOA_DON}, tiền {TONG_TIEN_THANH_TOAN}, mã {MA_XAC_THUC}</p>");
                Db.Invoice(101, "0100000101", "khach@example.com");

                Send(Db.Config("0100000101"));

                MimeMessage mail = smtp.Received().Single();
                Assert.Equal("HĐ 0000101 của Công ty Bán", mail.Subject);
                Assert.Equal("khach@example.com", mail.To.Mailboxes.Single().Address);
                Assert.Equal("hoadon@example.com", mail.From.Mailboxes.Single().Address);
                Assert.Equal("<p>Số 0000101, ngày 05/12/2026, tiền 1.234.567,5, mã A+B%26C</p>", mail.HtmlBody);
                Assert.Equal(new[] { "0000101_C26TAA_05122026.pdf", "0000101_C26TAA_05122026.zip" }, Db.AttachmentNames(mail));
                Assert.Contains("HOA DON SO 0000101", Encoding.ASCII.GetString(Db.Attachment(mail, "0000101_C26TAA_05122026.pdf")));
                Assert.Equal(new[] { "0000101.xml", "mau_hoadon.xslt" }, Db.ZipEntries(Db.Attachment(mail, "0000101_C26TAA_05122026.zip")));
                DataRow row = EmailRow(101);
                Assert.Equal(1, row["EMAIL_ISSEND"]);
                Assert.Equal(1, row["EMAIL_COUNTSEND"]);
                Assert.Equal("MultipleInstanceService", row["TEN_SERVICE"]);
                Assert.NotEqual(DBNull.Value, row["EMAIL_SENDTIME"]);
            }
        }
    }
}
