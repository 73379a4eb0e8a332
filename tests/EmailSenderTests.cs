/*
 * Drives EMAIL_SENDER.SendEmail against the shared database and an SmtpSink, with each test
 * covering one feature: placeholder subjects and bodies, e-mail types and adjusted invoices, XSLT
 * bodies with BCC, attachment switches, branch tax codes, the V1 query, asynchronous sending, the
 * ExchangeService path, and per-row outcomes across several units. Each test seeds rows with
 * Db.Unit and Db.Invoice in its own id range, sends with settings from Db.Config, then inspects
 * the received MIME messages and the DHOADON_EMAIL rows. In the V2 tests EMAIL_ISSEND reads 0 for
 * left alone, 1 for sent and -1 for failed.
 */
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
            // A new sender is built for every run, logging under ServiceType.SendEmail.
            new EMAIL_SENDER(config, new Logger(ServiceType.SendEmail, true)).SendEmail();
        }

        private static DataRow EmailRow(long id)
        {
            // The e-mail id equals the invoice id, because Db.Invoice reuses one id for every row
            // it inserts.
            return Db.Row("SELECT * FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = " + id);
        }

        [Fact]
        public void SendEmail_V2BySmtp_SendsTheInvoiceAndMarksTheRowSent()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(101, "0100000101", smtp.Port);
                // The body checks number formatting and encoding: 1234567.5 is expected as
                // 1.234.567,5 (dot for thousands, comma for decimals), and MA_XAC_THUC 'A B&C' as
                // A+B%26C, URL-encoded.
                Db.UnitConfig("0100000101", "EMAIL_SUBJECT = @p1, EMAIL_TEMPLATE_DATA = @p2",
                    "HĐ {SO_HOA_DON} của {BEN_BAN_TEN_DV}", "<p>Số {SO_HOA_DON}, ngày {NGAY_HOA_DON}, tiền {TONG_TIEN_THANH_TOAN}, mã {MA_XAC_THUC}</p>");
                Db.Invoice(101, "0100000101", "khach@example.com");

                Send(Db.Config("0100000101"));

                MimeMessage mail = smtp.Received().Single();
                Assert.Equal("HĐ 0000101 của Công ty Bán", mail.Subject);
                Assert.Equal("khach@example.com", mail.To.Mailboxes.Single().Address);
                // The sender address is the EMAIL column that Db.Unit writes into DCONFIG_EMAIL.
                Assert.Equal("hoadon@example.com", mail.From.Mailboxes.Single().Address);
                Assert.Equal("<p>Số 0000101, ngày 05/12/2026, tiền 1.234.567,5, mã A+B%26C</p>", mail.HtmlBody);
                // With the default settings, the PDF and a zip are attached, both named
                // number_series_date.
                Assert.Equal(new[] { "0000101_C26TAA_05122026.pdf", "0000101_C26TAA_05122026.zip" }, Db.AttachmentNames(mail));
                Assert.Contains("HOA DON SO 0000101", Encoding.ASCII.GetString(Db.Attachment(mail, "0000101_C26TAA_05122026.pdf")));
                Assert.Equal(new[] { "0000101.xml", "mau_hoadon.xslt" }, Db.ZipEntries(Db.Attachment(mail, "0000101_C26TAA_05122026.zip")));
                DataRow row = EmailRow(101);
                Assert.Equal(1, row["EMAIL_ISSEND"]);
                Assert.Equal(1, row["EMAIL_COUNTSEND"]);
                // TEN_SERVICE is expected to be the service name from the shipped settings, the
                // same value StartTests reads.
                Assert.Equal("MultipleInstanceService", row["TEN_SERVICE"]);
                Assert.NotEqual(DBNull.Value, row["EMAIL_SENDTIME"]);
            }
        }

        [Fact]
        public void SendEmail_V2_EmailTypesAndAdjustedInvoices_UseTheTemplateFiles()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(201, "0100000201", smtp.Port);
                // Only the TNCN cancellation subject, its template and a template file name are
                // set for this unit.
                Db.UnitConfig("0100000201", "TNCN_SUBJECT_HUY = @p1, TNCN_TEMPLATE_HUY = @p2, TNCN_TEMPLATE_FILE = @p3", "Hủy chứng từ {SO_HOA_DON}", "<p>Chứng từ {SO_HOA_DON} đã hủy</p>", "huy.html");
                // EMAIL_TYPE is the fourth argument: 1 here, then 2, 0 and 2 for the next three
                // invoices.
                Db.Invoice(201, "0100000201", "khach@example.com", 1);
                Db.Invoice(202, "0100000201", "khach@example.com", 2);
                Db.Invoice(203, "0100000201", "khach@example.com", 0);
                Db.Invoice(204, "0100000201", "khach@example.com", 2);
                // Invoice 203 is a type-0 mail, but TRANG_THAI_DIEU_CHINH 6 makes it expected to
                // get the adjustment notice subject as well.
                Db.Exec("UPDATE DHOADON SET TRANG_THAI_DIEU_CHINH = 6 WHERE DHOADONID = 203");
                // MA_LOAI_HOA_DON '07' makes invoice 204's type-2 mail expected to use the TNCN
                // cancellation subject and template set above, instead of the adjustment notice
                // that 202 gets.
                Db.Exec("UPDATE DHOADON SET MA_LOAI_HOA_DON = '07' WHERE DHOADONID = 204");

                Send(Db.Config("0100000201"));

                MimeMessage[] mails = smtp.Received();
                Assert.Equal(4, mails.Length);
                // Sorted by subject, the mails come in this order: the built-in invoice subject
                // for 201 (type 1), 204's TNCN subject, then the notices for 202 and 203.
                Assert.Equal("Hóa đơn điện tử số 0000201 - ký hiệu C26TAA được gửi từ Công ty Bán - MST: 0100000201", mails[0].Subject);
                Assert.Contains("ký hiệu C26TAA, lập ngày 05 tháng 12 năm 2026, tổng tiền thanh toán 1.234.567,5", mails[0].HtmlBody);
                Assert.Equal(new[] { "0000201_C26TAA_05122026.pdf", "0000201_C26TAA_05122026.zip" }, Db.AttachmentNames(mails[0]));
                Assert.Equal("Hủy chứng từ 0000204", mails[1].Subject);
                Assert.Equal("<p>Chứng từ 0000204 đã hủy</p>", mails[1].HtmlBody);
                Assert.Equal("Thông báo điều chỉnh, thay thế hóa đơn số 0000202 - ký hiệu C26TAA từ Công ty Bán - MST: 0100000201", mails[2].Subject);
                Assert.Contains("ngày 05/12/2026 đã được điều chỉnh hoặc thay thế", mails[2].HtmlBody);
                // The adjustment notice carries only the invoice PDF and no zip.
                Assert.Equal(new[] { "0000202_C26TAA_05122026.pdf" }, Db.AttachmentNames(mails[2]));
                Assert.StartsWith("Thông báo điều chỉnh, thay thế hóa đơn số 0000203", mails[3].Subject);
                Assert.All(new long[] { 201, 202, 203, 204 }, id => Assert.Equal(1, EmailRow(id)["EMAIL_ISSEND"]));

                // Second pass: the *_Config.json files in the output Template folder are renamed
                // to .bak so the sender runs without them.
                string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template");
                Db.Invoice(205, "0100000201", "khach@example.com", 2);
                foreach (string json in Directory.GetFiles(template, "*_Config.json"))
                {
                    File.Move(json, json + ".bak");
                }
                try
                {
                    Send(Db.Config("0100000201"));
                }
                finally
                {
                    // Renaming the files back in finally keeps them in place for later tests even
                    // if the send throws. Substring strips the four characters of ".bak".
                    foreach (string bak in Directory.GetFiles(template, "*.bak"))
                    {
                        File.Move(bak, bak.Substring(0, bak.Length - 4));
                    }
                }
                // Received(5) waits for the fifth message, since the sink keeps all the first
                // pass's mails. Invoice 205 (type 2) is still expected to go out with only its
                // PDF.
                Assert.Equal(new[] { "0000205_C26TAA_05122026.pdf" }, Db.AttachmentNames(smtp.Received(5).Single(m => m.Subject.Contains("0000205"))));
            }
        }

        [Fact]
        public void SendEmail_V2_XsltTemplateAndBcc_BodyIsTheTransformedInvoice()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(301, "0100000301", smtp.Port);
                // The template file name ends in .xslt and the data is a stylesheet. The BCC list
                // uses '; ' as its separator.
                Db.UnitConfig("0100000301", "EMAIL_TEMPLATE_FILE = @p1, EMAIL_TEMPLATE_DATA = @p2, BCC_EMAIL = @p3", "mau.xslt",
                    "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><p>Hóa đơn <xsl:value-of select=\"//SHDon\"/></p></xsl:template></xsl:stylesheet>",
                    "ketoan@example.com; luu@example.com");
                Db.Invoice(301, "0100000301", "khach@example.com");

                Send(Db.Config("0100000301"));

                MimeMessage mail = smtp.Received().Single();
                // The body is the invoice XML run through the unit's stylesheet, which shows
                // SHDon.
                Assert.Contains("<p>Hóa đơn 0000301</p>", mail.HtmlBody);
                // The BCC addresses are expected among the envelope recipients in this order,
                // while To keeps only the customer.
                Assert.Equal("khach@example.com,ketoan@example.com,luu@example.com", mail.Headers["X-Rcpt"]);
                Assert.Equal("khach@example.com", mail.To.Mailboxes.Single().Address);
            }
        }

        [Fact]
        public void SendEmail_V2_AttachmentSettings_PdfZipBangKeReceiptAndQRCode()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(401, "0100000401", smtp.Port);
                Db.Invoice(401, "0100000401", "khach@example.com");
                EINVSERVICEConfig bare = Db.Config("0100000401");
                // With IsSendPdf off and NotSendAttackFile on, the mail is expected to carry no
                // attachments at all.
                bare.configServiceEmail.IsSendPdf = false;
                bare.configServiceEmail.NotSendAttackFile = true;
                Send(bare);
                Assert.Empty(smtp.Received().Single().Attachments);

                Db.Unit(402, "0100000402", smtp.Port);
                // Invoice 402 gets a bang ke, a TXN XML numbered TXN402, and a FILE_PREVIEW_DATA1
                // stylesheet that prints BIEN LAI SO. The Thu... PDF below is expected to be built
                // from that pair.
                Db.Invoice(402, "0100000402", "khach@example.com", bangKe: Db.Gzip(Db.InvoiceXml("BK402")));
                Db.Exec("UPDATE DHOADON_DIENTU_FILE SET NOI_DUNG_TXN = @p0 WHERE DHOADONID = 402", Db.Gzip(Db.InvoiceXml("TXN402")));
                Db.Exec("UPDATE DPHATHANH_KHOITAO_TEMPLATE SET FILE_PREVIEW_DATA1 = @p0 WHERE DPHATHANH_KHOITAO_TEMPLATEID = 402",
                    Encoding.UTF8.GetBytes(Db.InvoiceXslt.Replace("HOA DON SO", "BIEN LAI SO")));
                EINVSERVICEConfig full = Db.Config("0100000402");
                // With IsUseQRCode on, the 'picBarCode.png' text that InvoiceXslt prints after
                // "QR" is expected to become a PNG data URI in the invoice PDF.
                full.configServiceEmail.IsUseQRCode = true;
                Send(full);

                // Received(2) counts the first run's message too. Single picks invoice 402's mail
                // by its number in the subject.
                MimeMessage mail = smtp.Received(2).Single(m => m.Subject.Contains("0000402"));
                Assert.Equal(new[] { "0000402_C26TAA_05122026.pdf", "0000402_C26TAA_05122026.zip", "BangKe.pdf", "Thu0000402_C26TAA_05122026.pdf" }, Db.AttachmentNames(mail));
                string pdf = Encoding.ASCII.GetString(Db.Attachment(mail, "0000402_C26TAA_05122026.pdf"));
                Assert.StartsWith("%PDF-", pdf);
                Assert.Contains("QR data:image/png;base64,", pdf);
                Assert.Contains("HOA DON SO BK402", Encoding.ASCII.GetString(Db.Attachment(mail, "BangKe.pdf")));
                Assert.Contains("BIEN LAI SO TXN402", Encoding.ASCII.GetString(Db.Attachment(mail, "Thu0000402_C26TAA_05122026.pdf")));
                // The zip gains BangKe.xml beside the invoice XML and the stylesheet when a bang
                // ke exists.
                Assert.Equal(new[] { "0000402.xml", "BangKe.xml", "mau_hoadon.xslt" }, Db.ZipEntries(Db.Attachment(mail, "0000402_C26TAA_05122026.zip")));
            }
        }

        [Fact]
        public void SendEmail_SmtpOnlyConfigWithRootTaxCode_BranchSendsWithItsParentsSettings()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(501, "0100000501", smtp.Port);
                // Both invoices belong to branch codes, and only the root 0100000501 has a unit
                // and mail settings.
                Db.Invoice(501, "0100000501-001", "khach@example.com");
                Db.Invoice(502, "01005-001", "khach@example.com");
                EINVSERVICEConfig config = Db.Config("0100000501-001;01005-001");
                // With this switch on, branch 0100000501-001 is expected to send using the
                // settings of the code before '-', 0100000501. The root 01005 of 01005-001 has no
                // settings, so row 502 stays at 0.
                config.configServiceEmail.IsSmtpOnlyConfigWithRootTaxCode = true;

                Send(config);

                Assert.Equal("hoadon@example.com", smtp.Received().Single().From.Mailboxes.Single().Address);
                Assert.Equal(1, EmailRow(501)["EMAIL_ISSEND"]);
                Assert.Equal(0, EmailRow(502)["EMAIL_ISSEND"]);
            }
        }

        [Fact]
        public void SendEmail_V1_SendsRowsOneAndFive_WithTextOrZippedContent()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(601, "0100000601", smtp.Port);
                // V1 rows are seeded as pending with EMAIL_ISSEND 1 and 5 rather than 0.
                Db.Invoice(601, "0100000601", "khach@example.com", emailIsSend: 1);
                Db.Invoice(602, "0100000601", "khach@example.com", emailIsSend: 5);
                EINVSERVICEConfig config = Db.Config("0100000601");
                config.configServiceEmail.Version = "V1";
                // In the V1 query, {0} stands for the tax code being processed, and rows with
                // EMAIL_ISSEND 1 or 5 are selected. Row 601 gets its invoice as plain XML text in
                // NOI_DUNG, and row 602 gets the gzip bytes in NOI_DUNG_ZIP. Both paths are
                // expected to yield the same kind of PDF.
                config.configServiceEmail.SqlQuery = "SELECT E.DHOADON_EMAILID, E.EMAIL_TO, E.EMAIL_TYPE, E.EMAIL_ISSEND, H.*, T.FILE_REPORT_XML,"
                    + " CASE WHEN E.DHOADON_EMAILID = 601 THEN N'" + Db.InvoiceXml("0000601") + "' END AS NOI_DUNG,"
                    + " CASE WHEN E.DHOADON_EMAILID = 602 THEN F.NOI_DUNG END AS NOI_DUNG_ZIP"
                    + " FROM DHOADON_EMAIL E INNER JOIN DHOADON H ON H.DHOADONID = E.DHOADONID INNER JOIN DHOADON_DIENTU_FILE F ON F.DHOADONID = H.DHOADONID"
                    + " INNER JOIN DPHATHANH_KHOITAO_TEMPLATE T ON T.DPHATHANH_KHOITAO_TEMPLATEID = H.DPHATHANH_KHOITAO_TEMPLATEID WHERE H.BEN_BAN_MA_DV = '{0}' AND E.EMAIL_ISSEND IN (1, 5)";

                Send(config);

                MimeMessage[] mails = smtp.Received();
                Assert.Equal(2, mails.Length);
                Assert.Contains("HOA DON SO 0000601", Encoding.ASCII.GetString(Db.Attachment(mails[0], "0000601_C26TAA_05122026.pdf")));
                Assert.Contains("HOA DON SO 0000602", Encoding.ASCII.GetString(Db.Attachment(mails[1], "0000602_C26TAA_05122026.pdf")));
                // In V1 a sent row moves to EMAIL_ISSEND 2, not 1.
                Assert.Equal(2, EmailRow(601)["EMAIL_ISSEND"]);
                Assert.Equal(2, EmailRow(602)["EMAIL_ISSEND"]);
            }
        }

        [Fact]
        public void SendEmail_Async_SendCompletedWritesTheRow()
        {
            // The sink holds every acknowledgement for one second, so asynchronous completions
            // land after SendEmail has returned.
            using (SmtpSink smtp = new SmtpSink { Delay = 1000 })
            {
                Db.Unit(701, "0100000701", smtp.Port);
                Db.Invoice(701, "0100000701", "khach@example.com");
                Db.Invoice(702, "0100000701", "khach@example.com");
                Db.Invoice(703, "0100000701", "sai-dia-chi");
                EINVSERVICEConfig config = Db.Config("0100000701");
                config.configServiceEmail.IsSendMailAsync = true;

                Send(config);

                Assert.Equal(2, smtp.Received(2).Length);
                // Row 702 is deleted while its completion may still be pending, and only 701's
                // result is checked afterwards.
                Db.Exec("DELETE FROM DHOADON_EMAIL WHERE DHOADON_EMAILID = 702");
                // The invalid address is checked without waiting, so row 703 is expected to be -1
                // already.
                Assert.Equal(-1, EmailRow(703)["EMAIL_ISSEND"]);
                // Polls up to 50 × 200 ms = 10 s for the completion to update row 701.
                for (int i = 0; i < 50 && EmailRow(701)["EMAIL_ISSEND"].Equals(0); i++)
                {
                    System.Threading.Thread.Sleep(200);
                }
                DataRow row = EmailRow(701);
                Assert.Equal(1, row["EMAIL_ISSEND"]);
                Assert.Equal(1, row["EMAIL_COUNTSEND"]);
            }
        }

        [Fact]
        public void SendEmail_ExchangeService_WritesTheMessage_AndStopsWhenAutodiscoverFails()
        {
            // The ExchangeService path is given a fresh temporary folder through EWS_PICKUP_DIR,
            // and exactly one message file is expected to appear there.
            string pickup = Path.Combine(Path.GetTempPath(), "ews-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("EWS_PICKUP_DIR", pickup);
            Db.Unit(801, "0100000801", 25);
            Db.UnitConfig("0100000801", "BCC_EMAIL = 'luu@example.com'");
            Db.Invoice(801, "0100000801", "khach@example.com");
            Db.Unit(802, "0100000802", 25);
            // Unit 802's USER_NAME is not an e-mail address. The test expects this unit to stop
            // without sending, leaving row 802 at 0.
            Db.UnitConfig("0100000802", "USER_NAME = 'hoadon'");
            Db.Invoice(802, "0100000802", "khach@example.com");
            EINVSERVICEConfig config = Db.Config("0100000801;0100000802");
            config.configServiceEmail.MailType = ConfigServiceEmail.ConnectMailType.ExchangeService;

            Send(config);

            MimeMessage mail = MimeMessage.Load(Directory.GetFiles(pickup).Single());
            Assert.Equal("Hóa đơn điện tử số 0000801 được gửi từ Công ty Bán - MST: 0100000801", mail.Subject);
            Assert.Equal("khach@example.com", mail.To.Mailboxes.Single().Address);
            // The BCC configured on the unit appears as a Bcc header in the written message file.
            Assert.Equal("luu@example.com", mail.Bcc.Mailboxes.Single().Address);
            Assert.Equal(new[] { "0000801_C26TAA_05122026.pdf", "0000801_C26TAA_05122026.zip" }, Db.AttachmentNames(mail));
            Assert.Equal(1, EmailRow(801)["EMAIL_ISSEND"]);
            Assert.Equal(0, EmailRow(802)["EMAIL_ISSEND"]);
        }

        [Fact]
        public void SendEmail_SeveralUnits_EachRowGetsItsOwnResult()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                Db.Unit(901, "0100000901", smtp.Port);
                Db.Invoice(901, "0100000901", "a@example.com");
                // Two recipients in one row are expected to go out in a single message.
                Db.Invoice(902, "0100000901", "b@example.com; c@example.com");
                // The field holds only an invalid address and empty ';' parts, and is expected to
                // fail with the format error.
                Db.Invoice(903, "0100000901", "khong-hop-le; ;");
                Db.Unit(902, "0100000902", smtp.Port);
                Db.Invoice(904, "0100000902", "khach@example.com");
                // With NOI_DUNG cleared, invoice 904 is expected to fail as unsigned, with an
                // error naming its DHOADONID.
                Db.Exec("UPDATE DHOADON_DIENTU_FILE SET NOI_DUNG = NULL WHERE DHOADONID = 904");
                // Tax code 0100000903 has no unit at all, and 0100000904's settings are disabled
                // below. Both rows are expected to keep EMAIL_COUNTSEND 0.
                Db.Invoice(905, "0100000903", "khach@example.com");
                Db.Unit(904, "0100000904", smtp.Port);
                Db.UnitConfig("0100000904", "IS_SU_DUNG = 0");
                Db.Invoice(906, "0100000904", "khach@example.com");

                // Tax codes are separated by ',' and ';' with spaces, and all four are handled in
                // one run.
                Send(Db.Config("0100000901, 0100000902; 0100000903, 0100000904"));

                MimeMessage[] mails = smtp.Received();
                // X-Rcpt values are sorted before comparing, since the two units may send in
                // either order.
                Assert.Equal(new[] { "a@example.com", "b@example.com,c@example.com" }, mails.Select(m => m.Headers["X-Rcpt"]).OrderBy(x => x));
                Assert.Equal(1, EmailRow(901)["EMAIL_ISSEND"]);
                Assert.Equal(1, EmailRow(902)["EMAIL_ISSEND"]);
                DataRow invalid = EmailRow(903);
                Assert.Equal(-1, invalid["EMAIL_ISSEND"]);
                Assert.Equal("Đinh dạng E-Mail không đúng", invalid["EMAIL_ERRORSEND"]);
                DataRow unsigned = EmailRow(904);
                Assert.Equal(-1, unsigned["EMAIL_ISSEND"]);
                Assert.Contains("Hóa đơn chưa ký số DHOADONID =904", (string)unsigned["EMAIL_ERRORSEND"]);
                Assert.Equal(0, EmailRow(905)["EMAIL_COUNTSEND"]);
                Assert.Equal(0, EmailRow(906)["EMAIL_COUNTSEND"]);
            }
        }
    }
}
