/*
 * Test infrastructure. StandIn launches the SQL server process once for the "db" collection and
 * publishes its connection string. SmtpSink is an in-process SMTP server that records what it
 * receives. Db seeds rows, reads them back and unpacks messages, attachments and zips. Db reads
 * the static StandIn.ConnectionString, so it only works in tests of that collection after the
 * fixture has been constructed. SmtpSink runs one background thread that accepts connections and
 * one thread per connection, all adding to a message list guarded by a lock.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.SQL;
using MimeKit;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Starts the SQL Server stand-in of stubs/ on a free port with a fresh database made from schema.sql.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Static so that Db and the tests can reach it without the fixture instance. It is set
        /// only after the server reports it is listening.
        /// </summary>
        public static string ConnectionString;
        private readonly Process process;

        public StandIn()
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped again so the
            // server process can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The server DLL is found four folders up from the test bin folder, in the Debug
            // net10.0 output of stubs/SqlServer, which must already be built.
            string server = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll"));
            // The server gets the port and then schema.sql from the bin folder, which it runs
            // before listening. Output is redirected so the first line can be read below.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" " + port + " \"" + Path.Combine(bin, "schema.sql") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Blocks until the server's first output line. If schema.sql fails, the server writes
            // to stderr and exits, ReadLine returns null, and this assertion fails the fixture.
            Assert.Contains("listening", process.StandardOutput.ReadLine());
            // Catalog and credentials are fixed, and only the port varies between runs.
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=EINVOICE;User ID=sa;Password=StandIn;";
        }

        public void Dispose()
        {
            // Killing the process also discards its in-memory database, so every test run starts
            // from schema.sql again.
            process.Kill();
        }
    }

    /// <summary>
    /// Every class marked [Collection("db")] shares one StandIn instance, and xUnit runs the tests
    /// of a collection one at a time.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// An in-process SMTP server that keeps what it receives (netDumbster drops every multipart message under Mono).
    /// Each message gets its envelope recipients in the header X-Rcpt.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Code page 28591 maps each byte to exactly one char and back, so 8-bit message bytes
        /// survive the string round trip unchanged.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Port 0 lets the OS choose the port, which the Port property reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<MimeMessage> messages = new List<MimeMessage>();

        /// <summary>Milliseconds to wait before accepting each message, as a slow server does.</summary>
        public int Delay;

        public SmtpSink()
        {
            // Listening starts before the constructor returns, so a sender may connect as soon as
            // Port has been read.
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>The messages received so far, waiting up to ten seconds for the expected count.</summary>
        public MimeMessage[] Received(int expected = 0)
        {
            // Returns whatever has arrived once the wait runs out, even if fewer than expected.
            // Callers' Single or Length assertions then report the shortfall. With the default of
            // 0 it returns at once.
            for (int i = 0; i < 100 && messages.Count < expected; i++)
            {
                Thread.Sleep(100);
            }
            lock (messages)
            {
                // The result is ordered by subject rather than arrival order, and is copied under
                // the lock so it stays fixed while more messages come in.
                return messages.OrderBy(m => m.Subject).ToArray();
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw SocketException, which
            // ends the accept thread.
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // One background thread per connection, so a session stalled by Delay does not
                    // hold up the others.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream(), Latin1);
                // Replies end in CRLF as SMTP requires, and AutoFlush sends each one immediately.
                StreamWriter writer = new StreamWriter(client.GetStream(), Latin1) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 sink");
                List<string> recipients = new List<string>();
                // Serves commands until QUIT arrives or the client disconnects, in which case
                // ReadLine returns null.
                for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase); line = reader.ReadLine())
                {
                    if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Cuts the 8 characters of "RCPT TO:", then trims spaces and angle
                        // brackets, so "RCPT TO:<x>" gives "x".
                        recipients.Add(line.Substring(8).Trim(' ', '<', '>'));
                    }
                    if (!line.Equals("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("250 ok");
                        continue;
                    }
                    writer.WriteLine("354 go");
                    StringBuilder data = new StringBuilder();
                    // Reads until the lone "." line. A disconnect in the middle of a message
                    // returns without storing it.
                    for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                    {
                        if (line == null)
                        {
                            return;
                        }
                        // Undoes dot-stuffing: a line starting with ".." loses its first dot.
                        // Lines are rejoined with CRLF for MimeKit.
                        data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    MimeMessage message = MimeMessage.Load(new MemoryStream(Latin1.GetBytes(data.ToString())));
                    // The recipients are joined by commas in RCPT order and then cleared, so a
                    // second message on the same connection starts with an empty list.
                    message.Headers.Add("X-Rcpt", string.Join(",", recipients));
                    recipients.Clear();
                    lock (messages)
                    {
                        messages.Add(message);
                    }
                    // The message is already visible to Received during this pause, before the
                    // sender gets its 250.
                    Thread.Sleep(Delay);
                    writer.WriteLine("250 ok");
                }
                // Reply to QUIT, after which the using block closes the connection.
                writer.WriteLine("221 bye");
            }
        }
    }

    public static class Db
    {
        /// <summary>
        /// Invoice stylesheet: prints "HOA DON SO" with the SHDon number, plus a "QR" line
        /// containing the literal 'picBarCode.png', which the QR-code test expects to be replaced.
        /// </summary>
        public const string InvoiceXslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><html><body><p>HOA DON SO <xsl:value-of select=\"//SHDon\"/></p><p>QR <xsl:value-of select=\"'picBarCode.png'\"/></p></body></html></xsl:template></xsl:stylesheet>";

        public static int Exec(string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(StandIn.ConnectionString))
            {
                // Values bind by position as @p0, @p1 and so on, and null becomes DBNull.Value.
                return SqlHelper.ExecuteNonQuery(conn, CommandType.Text, sql, values.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToArray());
            }
        }

        public static DataRow Row(string sql)
        {
            using (SqlConnection conn = new SqlConnection(StandIn.ConnectionString))
            {
                // Single throws unless the query returns exactly one row, so a missing or
                // duplicate id fails the calling test.
                return SqlHelper.ExecuteDataset(conn, CommandType.Text, sql).Tables[0].Rows.Cast<DataRow>().Single();
            }
        }

        public static byte[] Gzip(string text)
        {
            MemoryStream output = new MemoryStream();
            // The GZipStream must be disposed before ToArray so its final block and trailer get
            // written. MemoryStream.ToArray still works after the stream is closed.
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        public static string InvoiceXml(string number)
        {
            // A minimal invoice containing only the number in SHDon, which is what InvoiceXslt
            // prints.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><HDon><DLHDon><TTChung><SHDon>" + number + "</SHDon></TTChung></DLHDon></HDon>";
        }

        /// <summary>The shipped settings, pointed at the stand-in and the given tax codes.</summary>
        public static EINVSERVICEConfig Config(string taxCodes)
        {
            // Reads config_einvoice_services.xml from the test bin folder and then overrides only
            // the connection string and the tax codes.
            EINVSERVICEConfig config = new BRAVOVIA.SERVICE.COMMON.Configuration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config_einvoice_services.xml")).ReadConfig();
            config.configService.ConnectionString = StandIn.ConnectionString;
            config.configServiceEmail.TaxCode = taxCodes;
            return config;
        }

        /// <summary>A unit (SDONVI) with its DCONFIG_EMAIL row sending to the given SMTP port, with an html body template.</summary>
        public static void Unit(long id, string taxCode, int smtpPort)
        {
            Exec("INSERT INTO SDONVI (SDONVIID, MA_DV, TEN_DV) VALUES (@p0, @p1, N'Công ty Bán')", id, taxCode);
            Exec("INSERT INTO DCONFIG_EMAIL (DCONFIG_EMAILID, MA_DV, EMAIL_TYPE, IS_SU_DUNG, SMTP, PORT, EMAIL, USER_NAME, PASSWORD, ENABLE_SSL, EMAIL_TEMPLATE_FILE, EMAIL_TEMPLATE_DATA)"
                + " VALUES (@p0, @p1, 0, 1, '127.0.0.1', @p2, 'hoadon@example.com', 'hoadon@example.com', 'x', 0, 'mau.html', '<p>{SO_HOA_DON}</p>')", id, taxCode, smtpPort);
        }

        /// <summary>Sets columns of the unit's DCONFIG_EMAIL row: "COLUMN = @p1, ..." with the values from @p1 on.</summary>
        public static void UnitConfig(string taxCode, string assignments, params object[] values)
        {
            // The tax code takes @p0, so the caller's values start at @p1. The assignments are
            // spliced into the SQL text as given.
            Exec("UPDATE DCONFIG_EMAIL SET " + assignments + " WHERE MA_DV = @p0", new object[] { taxCode }.Concat(values).ToArray());
        }

        /// <summary>A signed invoice of the seller, with its template, and its pending e-mail.</summary>
        public static void Invoice(long id, string taxCode, string emailTo, int emailType = 0, int emailIsSend = 0, byte[] noiDung = null, byte[] bangKe = null)
        {
            // One id is reused for the template, invoice, file and e-mail rows, so an e-mail row
            // can be read back by its invoice id.
            Exec("INSERT INTO DPHATHANH_KHOITAO_TEMPLATE (DPHATHANH_KHOITAO_TEMPLATEID, FILE_REPORT_XML) VALUES (@p0, @p1)", id, InvoiceXslt);
            // SO_HOA_DON is the id padded to seven digits (101 becomes 0000101). GUID_DHOADON and
            // MA_QR_CODE both get "QR-" plus the id, and the seller is also MA_DV.
            Exec("INSERT INTO DHOADON (DHOADONID, GUID_DHOADON, DPHATHANH_KHOITAO_TEMPLATEID, MA_DV, BEN_BAN_MA_DV, BEN_BAN_TEN_DV, MAU_SO, KY_HIEU, SO_HOA_DON, NGAY_HOA_DON, TONG_TIEN_THANH_TOAN, MA_LOAI_HOA_DON, TRANG_THAI_DIEU_CHINH, MA_QR_CODE, MA_XAC_THUC)"
                + " VALUES (@p0, @p3, @p0, @p1, @p1, N'Công ty Bán', '1', 'C26TAA', @p2, '2026-12-05', 1234567.5, '01', 0, @p3, 'A B&C')", id, taxCode, id.ToString("0000000"), "QR-" + id);
            // Without noiDung, NOI_DUNG is the gzip of InvoiceXml with the padded number. A null
            // bangKe is stored as DBNull.
            Exec("INSERT INTO DHOADON_DIENTU_FILE (DHOADON_DIENTU_FILEID, DHOADONID, NOI_DUNG, NOI_DUNG_BANG_KE) VALUES (@p0, @p0, @p1, @p2)", id, noiDung ?? Gzip(InvoiceXml(id.ToString("0000000"))), bangKe);
            Exec("INSERT INTO DHOADON_EMAIL (DHOADON_EMAILID, DHOADONID, EMAIL_TO, EMAIL_TYPE, EMAIL_ISSEND, EMAIL_COUNTSEND) VALUES (@p0, @p0, @p1, @p2, @p3, 0)", id, emailTo, emailType, emailIsSend);
        }

        public static string[] AttachmentNames(MimeMessage message)
        {
            // Only MimePart attachments are taken, and their names are sorted so tests do not
            // depend on attachment order.
            return message.Attachments.OfType<MimePart>().Select(a => a.FileName).OrderBy(n => n).ToArray();
        }

        public static byte[] Attachment(MimeMessage message, string fileName)
        {
            MemoryStream content = new MemoryStream();
            // Single throws unless exactly one attachment has this name. DecodeTo undoes the
            // transfer encoding and yields the raw file bytes.
            message.Attachments.OfType<MimePart>().Single(a => a.FileName == fileName).Content.DecodeTo(content);
            return content.ToArray();
        }

        public static string[] ZipEntries(byte[] zip)
        {
            using (Ionic.Zip.ZipFile file = Ionic.Zip.ZipFile.Read(new MemoryStream(zip)))
            {
                // Entry names are returned sorted, independent of the order in which they were
                // added to the zip.
                return file.Entries.Select(e => e.FileName).OrderBy(n => n).ToArray();
            }
        }
    }
}
