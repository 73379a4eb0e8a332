/*
 * Exercises EMAIL_BIENBAN, which mails invoice minutes (DHOADON_BIENBAN rows) to an SmtpSink and
 * writes each outcome back to DHOADON_EMAIL_BIENBAN and DHOADON_BIENBAN. Fixtures come from Db
 * plus the local Minute helper, which adds a template, a minute and a pending e-mail row that all
 * share one id. The tests cover custom and built-in subjects, html and XSLT body templates,
 * attachments, unsigned minutes, bad addresses and units without usable mail settings. The last
 * test calls CreatFileHDDT directly.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Text;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.MultipleInstanceService;
using MimeKit;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test seeds rows in its own id range (21xx, 22xx, 23xx), because the database is shared
    /// across the whole collection and rows from other tests remain in it.
    /// </summary>
    [Collection("db")]
    public class EmailBienBanTests
    {
        private static EMAIL_BIENBAN Mailer(string taxCodes)
        {
            // Builds a new mailer on every call from the shipped settings, limited to the given
            // tax codes separated by ';'.
            return new EMAIL_BIENBAN(Db.Config(taxCodes), new Logger(ServiceType.ProcessMulti, true));
        }

        /// <summary>A minute (DHOADON_BIENBAN) of the invoice, with its template, and its pending e-mail.</summary>
        private static void Minute(long id, long invoiceId, string emailTo, int signed)
        {
            // The template id is the minute id. Its FILE_REPORT_XML is an XSLT that prints the
            // minute number, which is the text the PDF attachment is later checked for.
            Db.Exec("INSERT INTO SBIENBAN_TEMPLATE (SBIENBAN_TEMPLATEID, FILE_REPORT_NAME, FILE_REPORT_XML, LOAI_BIEN_BAN) VALUES (@p0, 'bb', @p1, 1)", id,
                "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><p>BIEN BAN SO <xsl:value-of select=\"//SoBienBan\"/></p></xsl:template></xsl:stylesheet>");
            // Parameters bind by position: @p2 is the XML content, @p3 goes to TRANG_THAI_KY and
            // @p4 is SO_BIEN_BAN. For id 2101 both the XML and SO_BIEN_BAN carry BB2101. A minute
            // seeded with signed 0 is expected to fail to send.
            Db.Exec("INSERT INTO DHOADON_BIENBAN (DHOADON_BIENBANID, DHOADONID, SBIENBAN_TEMPLATEID, SO_BIEN_BAN, NOI_DUNG_XML, TRANG_THAI_KY, IS_SENDEMAIL) VALUES (@p0, @p1, @p0, @p4, @p2, @p3, 0)",
                id, invoiceId, "<BienBan><SoBienBan>BB" + id + "</SoBienBan></BienBan>", signed, "BB" + id);
            // The e-mail row's key and its DHOADON_BIENBANID both take id, which is why EmailRow
            // can look the row up by the minute id.
            Db.Exec("INSERT INTO DHOADON_EMAIL_BIENBAN (DHOADON_EMAIL_BIENBANID, DHOADON_BIENBANID, EMAIL_TO, EMAIL_ISSEND) VALUES (@p0, @p0, @p1, 0)", id, emailTo);
        }

        private static DataRow EmailRow(long id)
        {
            // Joins the e-mail row to its minute, so one DataRow exposes both EMAIL_ISSEND and the
            // minute's IS_SENDEMAIL.
            return Db.Row("SELECT * FROM DHOADON_EMAIL_BIENBAN E INNER JOIN DHOADON_BIENBAN B ON B.DHOADON_BIENBANID = E.DHOADON_BIENBANID WHERE E.DHOADON_EMAIL_BIENBANID = " + id);
        }

        [Fact]
        public void SendEmail_SendsEachSignedMinuteWithItsPdfAndXml()
        {
            // Unit 0200000001 uses an html template file with {} placeholders, while unit
            // 0200000006 uses a template named .xslt whose data is a stylesheet. The bodies
            // expected below differ accordingly.
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(2101, "0200000001", smtp.Port);
                Db.UnitConfig("0200000001", "EMAIL_SUBJECT_BIENBAN = @p1, EMAIL_TEMPLATE_FILE_BIENBAN = 'bb.html', EMAIL_TEMPLATE_DATA_BIENBAN = @p2",
                    "Biên bản {SO_BIEN_BAN} của {BEN_BAN_TEN_DV}", "<p>Biên bản {SO_BIEN_BAN}, hóa đơn {SO_HOA_DON} ngày {NGAY_HOA_DON}</p>");
                Db.Invoice(2101, "0200000001", "x@example.com");
                // Recipients separated by '; ' here and ', ' on the next line are both expected to
                // arrive as separate envelope recipients.
                Minute(2101, 2101, "a@example.com; b@example.com", 1);
                Minute(2102, 2101, "c@example.com, d@example.com", 1);
                Db.Unit(2102, "0200000006", smtp.Port);
                Db.UnitConfig("0200000006", "EMAIL_SUBJECT_BIENBAN = @p1, EMAIL_TEMPLATE_FILE_BIENBAN = 'bb.xslt', EMAIL_TEMPLATE_DATA_BIENBAN = @p2", "Biên bản {SO_BIEN_BAN} của {BEN_BAN_TEN_DV}",
                    "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><p>Biên bản số <xsl:value-of select=\"//SoBienBan\"/></p></xsl:template></xsl:stylesheet>");
                Db.Invoice(2102, "0200000006", "x@example.com");
                Minute(2103, 2102, "e@example.com", 1);

                // A single call handles both tax codes in the ';'-separated list.
                Mailer("0200000001;0200000006").SendEmail();

                MimeMessage[] mails = smtp.Received();
                // Received sorts by subject, so the three mails are compared in minute-number
                // order no matter in which order they were sent.
                Assert.Equal(new[] { "Biên bản BB2101 của Công ty Bán", "Biên bản BB2102 của Công ty Bán", "Biên bản BB2103 của Công ty Bán" }, mails.Select(m => m.Subject));
                Assert.Contains("<p>Biên bản số BB2103</p>", mails[2].HtmlBody);
                Assert.Equal("a@example.com,b@example.com", mails[0].Headers["X-Rcpt"]);
                Assert.Equal("c@example.com,d@example.com", mails[1].Headers["X-Rcpt"]);
                // Placeholders are filled from the invoice: SO_HOA_DON is the id padded to seven
                // digits (2101 becomes 0002101), and NGAY_HOA_DON is printed as day/month/year.
                Assert.Equal("<p>Biên bản BB2101, hóa đơn 0002101 ngày 05/12/2026</p>", mails[0].HtmlBody);
                Assert.Equal(new[] { "BB2101_.xml", "BB2101_BIENBAN.pdf" }, Db.AttachmentNames(mails[0]));
                // The PDF bytes are read as ASCII and only searched for the text produced by the
                // minute's XSLT.
                Assert.Contains("BIEN BAN SO BB2101", Encoding.ASCII.GetString(Db.Attachment(mails[0], "BB2101_BIENBAN.pdf")));
                Assert.Equal("<BienBan><SoBienBan>BB2101</SoBienBan></BienBan>", Encoding.UTF8.GetString(Db.Attachment(mails[0], "BB2101_.xml")));
                // Minutes 2101 and 2102 must end marked as sent both on the e-mail row
                // (EMAIL_ISSEND 1, EMAIL_COUNTSEND 1) and on the minute (IS_SENDEMAIL 1).
                Assert.All(new long[] { 2101, 2102 }, id =>
                {
                    Assert.Equal(1, EmailRow(id)["EMAIL_ISSEND"]);
                    Assert.Equal(1, EmailRow(id)["EMAIL_COUNTSEND"]);
                    Assert.Equal(1, EmailRow(id)["IS_SENDEMAIL"]);
                });
            }
        }

        [Fact]
        public void SendEmail_BuiltInSubject_UnsignedMinute_InvalidAddresses_AndUnusableUnits()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                // No subject is configured for this unit, so the built-in minute subject is
                // expected.
                Db.Unit(2201, "0200000002", smtp.Port);
                Db.Invoice(2201, "0200000002", "x@example.com");
                Minute(2201, 2201, "a@example.com", 1);
                // The same invoice, but this minute is unsigned. It is expected to get -1 and an
                // error naming its e-mail id.
                Minute(2202, 2201, "a@example.com", 0);
                // An address without '@' is expected to get -1 and the format error text.
                Minute(2203, 2201, "sai-dia-chi", 1);
                // Tax code 0200000003 has neither an SDONVI nor a DCONFIG_EMAIL row, so minute
                // 2204 is expected to stay at 0 rather than be marked failed.
                Db.Invoice(2202, "0200000003", "x@example.com");
                Minute(2204, 2202, "a@example.com", 1);
                Db.Unit(2203, "0200000004", smtp.Port);
                // IS_SU_DUNG = 0 switches off this unit's mail settings, and minute 2205 is
                // likewise expected to stay at 0.
                Db.UnitConfig("0200000004", "IS_SU_DUNG = 0");
                Db.Invoice(2203, "0200000004", "x@example.com");
                Minute(2205, 2203, "a@example.com", 1);

                Mailer("0200000002;0200000003;0200000004").SendEmail();

                // Single() also proves that only one of the five minutes was mailed. The built-in
                // subject carries the invoice number 0002201, not the minute number.
                Assert.Equal("Biên bản điện tử số 0002201 được gửi từ Công ty Bán - MST: 0200000002", smtp.Received().Single().Subject);
                Assert.Equal(1, EmailRow(2201)["EMAIL_ISSEND"]);
                Assert.Equal(-1, EmailRow(2202)["EMAIL_ISSEND"]);
                Assert.Contains("Không có file đính kem DHOADON_EMAILID=2202", (string)EmailRow(2202)["EMAIL_ERRORSEND"]);
                Assert.Equal(-1, EmailRow(2203)["EMAIL_ISSEND"]);
                Assert.Equal("Đinh dạng E-Mail không đúng", EmailRow(2203)["EMAIL_ERRORSEND"]);
                Assert.Equal(0, EmailRow(2204)["EMAIL_ISSEND"]);
                Assert.Equal(0, EmailRow(2205)["EMAIL_ISSEND"]);
            }
        }

        [Fact]
        public void CreatFileHDDT_AttachesTheInvoicePdfBangKeAndZip()
        {
            // The bang ke is gzip-compressed invoice XML numbered BK2301, so its PDF can be told
            // apart from the invoice PDF.
            Db.Invoice(2301, "0200000005", "x@example.com", bangKe: Db.Gzip(Db.InvoiceXml("BK2301")));
            MailMessage mail = new MailMessage();
            string xmlHoaDon = "";

            // The connection passed in is unopened. The call must return true and fill mail and
            // xmlHoaDon through the ref parameters.
            Assert.True(Mailer("0200000005").CreatFileHDDT(2301, false, true, ref mail, ref xmlHoaDon, new SqlConnection(StandIn.ConnectionString)));

            // xmlHoaDon is expected to hold the decompressed invoice XML, exactly as Db.Invoice
            // gzipped it.
            Assert.Equal(Db.InvoiceXml("0002301"), xmlHoaDon);
            // Order here is the order in which attachments were added: invoice PDF, bang ke PDF,
            // then the zip. The file stem is number_series_date, with the date written as
            // ddMMyyyy.
            Assert.Equal(new[] { "0002301_C26TAA_05122026.pdf", "BangKe.pdf", "0002301_C26TAA_05122026.zip" }, mail.Attachments.Select(a => a.Name));
            Assert.Contains("HOA DON SO 0002301", Encoding.ASCII.GetString(((System.IO.MemoryStream)mail.Attachments[0].ContentStream).ToArray()));
            Assert.Contains("HOA DON SO BK2301", Encoding.ASCII.GetString(((System.IO.MemoryStream)mail.Attachments[1].ContentStream).ToArray()));
            // The zip is expected to hold the invoice XML, the bang ke XML and the invoice
            // stylesheet.
            Assert.Equal(new[] { "0002301.xml", "BangKe.xml", "mau_hoadon.xslt" }, Db.ZipEntries(((System.IO.MemoryStream)mail.Attachments[2].ContentStream).ToArray()));
        }
    }
}
