/*
 * Emails signed DHOADON_BIENBAN records and records each outcome in the database. SendEmail gets
 * tax codes from config or from SDONVI. For each code it loads SMTP settings and a body template,
 * then runs the configured query for pending DHOADON_EMAIL_BIENBAN rows over one shared
 * SqlConnection. Each row becomes a mail whose attachments come from CreatFileBienBan: a PDF
 * rendered via XSLT and HtmlToPdf, plus the raw XML. The row is then marked sent or failed through
 * UpdateEmailBienBan. CreatFileHDDT and Unzip build invoice PDFs and a zip package in the same
 * style from gzip-compressed XML.
 */
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.ConfigService;
using BRAVOVIA.SERVICE.COMMON.SQL;
using HiQPdf;
using System.Data;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public class EMAIL_BIENBAN
    {
        private EINVSERVICEConfig eivConfig { get; set; }
        private ConfigBienBan config { get; set; }
        /// <summary>
        /// The constructor runs after this initializer and replaces it with the logger it is given.
        /// </summary>
        private Logger loggerEmail = new Logger(ServiceType.ProcessMulti, true);
        public EMAIL_BIENBAN(EINVSERVICEConfig eivConfig, Logger loggerEmail)
        {
            this.eivConfig = eivConfig;
            this.config = eivConfig.configBienBan;
            this.loggerEmail = loggerEmail;
        }
        public void SendEmail()
        {
            try
            {
                // This callback is process-wide in ServicePointManager: a server certificate is
                // accepted only when there are no SSL policy errors at all. It is set before any
                // SmtpClient below connects.
                ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                int port;
                string host, from, userName, password, template, filePath, subjectTemplate;
                bool isSSL;
                List<string> taxCodes = new List<string>();
                // The tax code list decides which groups of mail settings are processed. Each code
                // is handled on its own, and a code without mail config is skipped.
                var isConfigTaxcodeInDb = eivConfig.configServiceEmail.IsConfigTaxcodeInDb;                
                if (isConfigTaxcodeInDb)
                {
                    taxCodes = GetTaxcodeFromDatabase(eivConfig.configService.ConnectionString);
                }
                else
                {
                    // The config string is trimmed, split on commas and semicolons, and each piece
                    // is trimmed again with empty pieces dropped. For example, " A, B;;C " gives
                    // A, B, C.
                    taxCodes = eivConfig.configServiceEmail.TaxCode.Trim().Split(new char[] { ',', ';' }).Select(x => x.Trim()).Where(x => !x.Equals("")).ToList();
                }
                // This single connection is passed to every query and update inside both loops,
                // including the attachment builder.
                using (SqlConnection connection = new SqlConnection(eivConfig.configService.ConnectionString))
                {
                    foreach (var taxCode in taxCodes)//Duyet cac nhom setup cau hinh cau mail cu the
                    {
                        // When no email settings exist for this tax code, the code is skipped and
                        // none of its rows are touched.
                        if (!ServiceCommon.LoadEmailConfigBienBan(eivConfig.configService.ConnectionString, taxCode, out host, out port, out from, out userName, out password, out isSSL, out template, out filePath, out subjectTemplate))
                        {
                            continue;
                        }
                        // The tax code replaces the {0} placeholder of the configured query, with
                        // each single quote doubled first (O'K becomes O''K) so it stays inside a
                        // SQL string literal.
                        string sqlQuery = string.Format(config.SQLQuery, taxCode.Replace("'", "''"));
                        var emails = SqlHelper.ExecuteDataset(connection, sqlQuery, "DHOADON_EMAIL_BIENBAN").Tables[0];
                        foreach (DataRow dr in emails.Rows)
                        {
                            // The ID is read outside the inner try so the catch below can still
                            // mark this row as failed.
                            string DHOADON_EMAIL_BIENBANID = dr["DHOADON_EMAIL_BIENBANID"].ToString();
                            // Any exception while building or sending this mail is caught per row,
                            // recorded as status -1 with the full exception text, and the loop
                            // moves to the next row.
                            try
                            {
                                string GUID_DHOADON = dr["GUID_DHOADON"].ToString();
                                string DHOADON_BIENBANID = dr["DHOADON_BIENBANID"].ToString();
                                string MaDonViGenMail = dr["BEN_BAN_MA_DV"].ToString();
                                SmtpClient smtpClient = new SmtpClient();
                                smtpClient.Host = host;
                                smtpClient.Port = port;
                                smtpClient.EnableSsl = isSSL;
                                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                                smtpClient.UseDefaultCredentials = false;
                                // Mono.Runtime resolves only on Mono. On other runtimes the idle
                                // time is set to 1 ms, so the pooled SMTP connection is dropped
                                // almost at once after the send.
                                if (Type.GetType("Mono.Runtime") == null) smtpClient.ServicePoint.MaxIdleTime = 1;
                                smtpClient.Credentials = new NetworkCredential(userName, password);
                                string subject = "";
                                // This is the default subject built from invoice number, seller
                                // name and MA_DV. A non-empty subject template replaces it
                                // entirely.
                                subject = "Biên bản điện tử số " + dr["SO_HOA_DON"].ToString() + " được gửi từ " + dr["BEN_BAN_TEN_DV"].ToString() + " - MST: " + dr["MA_DV"].ToString();
                                if (!string.IsNullOrEmpty(subjectTemplate))
                                {
                                    subject = GetDataFromTemplate(dr, subjectTemplate);
                                }
                                MailMessage mail = new MailMessage();
                                mail.Subject = subject;
                                mail.From = new MailAddress(from.Trim());
                                mail.IsBodyHtml = true;

                                bool addPDF = config.isSendPdf;
                                bool isChuyenDoi = config.ischuyendoi;
                                string xmlHoaDon = dr.Table.Columns.Contains("NOI_DUNG_XML") ? dr["NOI_DUNG_XML"].ToString() : "";

                                // The record is rendered on A4 portrait (PageSize 4, IsInNgang 0).
                                // A false result means building the attachments threw. The row is
                                // then skipped without any status update, so it keeps its current
                                // state in the table.
                                var isTaoHoaDon = CreatFileBienBan(double.Parse(DHOADON_BIENBANID), ref mail, connection, 4, 0);

                                if (!isTaoHoaDon) continue;

                                StringBuilder sb = new StringBuilder(template);
                                // The extension check is exact and case-sensitive. With ".html"
                                // the template is plain text with {COLUMN} placeholders. Anything
                                // else treats the template as XSLT applied to NOI_DUNG_XML.
                                if (Path.GetExtension(filePath).Equals(".html"))
                                {
                                    CultureInfo provider = new CultureInfo("en-US");
                                    foreach (DataColumn col in dr.Table.Columns)
                                    {
                                        string val = string.Empty;
                                        // Null columns are skipped, so their {COLUMN} placeholders
                                        // stay in the body unchanged.
                                        if (dr[col.ColumnName] != DBNull.Value)
                                        {
                                            if (col.DataType == typeof(DateTime))
                                            {
                                                // Dates are written dd/MM/yyyy in en-US culture, so
                                                // 5 March shows as 05/03 followed by the year.
                                                val = ((DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", provider);

                                            }
                                            else if (col.DataType == typeof(decimal))
                                            {
                                                val = FormatNumber((decimal)dr[col.ColumnName]);
                                            }
                                            else
                                            {
                                                val = dr[col.ColumnName].ToString();
                                            }
                                            // MA_XAC_THUC is URL-encoded, so it can sit inside a
                                            // link in the HTML body.
                                            if (col.ColumnName.Equals("MA_XAC_THUC"))
                                            {
                                                val = HttpUtility.UrlEncode(val);
                                            }
                                            sb.Replace("{" + col.ColumnName + "}", val);
                                        }
                                    }
                                    mail.Body = sb.ToString();
                                }
                                else
                                {
                                    // XmlToHTMLString returns an empty string on any error, so a
                                    // bad stylesheet or empty XML gives an empty body rather than
                                    // a failed row.
                                    mail.Body = XmlToHTMLString(xmlHoaDon, sb.ToString());
                                }

                                // Recipients may be separated by commas or semicolons. Each
                                // trimmed address is tested by constructing a MailAddress, and
                                // ones that throw are dropped without error.
                                string[] toAddress = dr["EMAIL_TO"].ToString().Trim().Split(new char[] { ',', ';' });
                                foreach (string address in toAddress)
                                {
                                    if (address.Trim().Length != 0)
                                    {
                                        try
                                        {
                                            MailAddress mAddress = new MailAddress(address.Trim());
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                        mail.To.Add(address.Trim());
                                    }
                                }
                                // If no address survived validation, the row is marked -1 with a
                                // format message and no send is tried.
                                if (mail.To.Count == 0)
                                {
                                    UpdateEmailBienBan(DHOADON_EMAIL_BIENBANID, "-1", "Đinh dạng E-Mail không đúng", connection);
                                    continue;
                                }
                                // A record that matched no signed row gets no attachments from
                                // CreatFileBienBan. It ends up here and is recorded as a failure
                                // through the exception below.
                                if (mail.Attachments.Count > 0)
                                {
                                    smtpClient.Send(mail);
                                    // The status is written only after Send returns. If this
                                    // update throws, the catch below tries a second update with
                                    // status -1.
                                    UpdateEmailBienBan(DHOADON_EMAIL_BIENBANID, "1", "", connection);
                                }
                                else
                                {
                                    throw new Exception("Không có file đính kem DHOADON_EMAILID=" + DHOADON_EMAIL_BIENBANID);
                                }
                            }
                            catch (Exception ex)
                            {
                                // If this failure update itself throws, the exception leaves both
                                // loops and is only logged by the outer catch. Remaining rows and
                                // tax codes are then not processed in this call.
                                UpdateEmailBienBan(DHOADON_EMAIL_BIENBANID, "-1", ex.ToString(), connection);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
            }
        }
        /// <summary>
        /// Records one send attempt. It stamps send and update times, increments EMAIL_COUNTSEND (a
        /// NULL count becomes 1), and stores the status and error text with this machine's name.
        /// TEN_SERVICE is always set to an empty string.
        /// </summary>
        private void UpdateEmailBienBan(string DHOADON_EMAIL_BIENBANID, string EMAIL_ISSEND, string EMAIL_ERRORSEND, SqlConnection connection)
        {
            try
            {
                var command = "UPDATE DHOADON_EMAIL_BIENBAN SET EMAIL_SENDTIME = GETDATE(), NGAY_CAP_NHAT=Getdate(),"
                   + "EMAIL_COUNTSEND = ISNULL(EMAIL_COUNTSEND, 0) + 1, "
                   + "EMAIL_ISSEND = @EMAIL_ISSEND, "
                   + "EMAIL_ERRORSEND = @EMAIL_ERRORSEND,"
                   + "MAY_CAP_NHAT=@MAY_CAP_NHAT, "
                   + "TEN_SERVICE=@TEN_SERVICE "
                   + "WHERE DHOADON_EMAIL_BIENBANID = @DHOADON_EMAIL_BIENBANID";
                var paras = new SqlParameter[]
                {
                            new SqlParameter("@EMAIL_ISSEND", EMAIL_ISSEND),
                            new SqlParameter("@EMAIL_ERRORSEND", EMAIL_ERRORSEND),
                            new SqlParameter("@MAY_CAP_NHAT",System.Environment.MachineName),
                            new SqlParameter("@TEN_SERVICE", ""),                             
                            new SqlParameter("@DHOADON_EMAIL_BIENBANID", DHOADON_EMAIL_BIENBANID)
                };
                SqlHelper.ExecuteNonQuery(connection, System.Data.CommandType.Text, command, paras);

                // Only on success ("1") is the parent DHOADON_BIENBAN record flagged IS_SENDEMAIL
                // = 1. It is found through the subquery on the email row's DHOADON_BIENBANID.
                if (EMAIL_ISSEND == "1") SqlHelper.ExecuteNonQuery(connection, System.Data.CommandType.Text, "UPDATE DHOADON_BIENBAN SET IS_SENDEMAIL =1 WHERE DHOADON_BIENBANID IN (SELECT DHOADON_BIENBANID FROM  DHOADON_EMAIL_BIENBAN WHERE  DHOADON_EMAIL_BIENBANID=@DHOADON_EMAIL_BIENBANID)", new SqlParameter[] { new SqlParameter("@DHOADON_EMAIL_BIENBANID", DHOADON_EMAIL_BIENBANID) });
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
                // The error is both logged and rethrown, so callers see the failure and may log it
                // again.
                throw ex;
            }
        }
        /// <summary>
        /// Loads the XSLT from a string, applies it to the XML string, and returns the output text.
        /// Any failure in loading, parsing or transforming is logged and yields an empty string.
        /// </summary>
        private string XmlToHTMLString(string inputXML, string xsltString)
        {
            try
            {
                XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
                using (XmlReader stylesheet = XmlReader.Create(new StringReader(xsltString)))
                {
                    xslCompiledTransform.Load(stylesheet);
                }
                StringWriter stringWriter = new StringWriter();
                using (XmlReader input = XmlReader.Create(new StringReader(inputXML)))
                {
                    xslCompiledTransform.Transform(input, null, stringWriter);
                }
                return stringWriter.ToString();
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
                return "";
            }
        }

        /// <summary>
        /// Uses its own connection, separate from the one in SendEmail. It returns every MA_DV in
        /// SDONVI that is not null and not blank after trimming.
        /// </summary>
        private static List<string> GetTaxcodeFromDatabase(string ConnectionString)
        {
            var taxCodes = new List<string>();
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                var sqlQuery = "Select MA_DV From SDONVI Where  MA_DV is not null And LTrim(RTrim(MA_DV))<>''";
                var dt = SqlHelper.ExecuteDataset(connection, System.Data.CommandType.Text, sqlQuery).Tables[0];
                if (dt != null)
                    foreach (DataRow row in dt.Rows) taxCodes.Add(Checking.CheckNullString(row["MA_DV"]));
            }

            return taxCodes;
        }
        /// <summary>
        /// Fills {COLUMN} placeholders in the text from the row's columns, using the same
        /// formatting rules as the HTML body in SendEmail. Null columns leave their placeholder in
        /// place. Because placeholders are matched by exact column name, any unknown name stays in
        /// the output.
        /// </summary>
        public string GetDataFromTemplate(DataRow dr, string NoiDung)
        {
            CultureInfo provider = new CultureInfo("en-US");
            foreach (DataColumn col in dr.Table.Columns)
            {
                string val = string.Empty;
                if (dr[col.ColumnName] != DBNull.Value)
                {
                    if (col.DataType == typeof(DateTime))
                    {
                        val = ((DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", provider);

                    }
                    else if (col.DataType == typeof(decimal))
                    {
                        val = FormatNumber((decimal)dr[col.ColumnName]);
                    }
                    else
                    {
                        val = dr[col.ColumnName].ToString();
                    }
                    if (col.ColumnName.Equals("MA_XAC_THUC"))
                    {
                        val = HttpUtility.UrlEncode(val);
                    }
                    NoiDung = NoiDung.Replace("{" + col.ColumnName + "}", val);
                }
            }
            return NoiDung;
        }
        /// <summary>
        /// Converts to a dot-thousands, comma-decimal style. The invariant format gives
        /// "1,234,567.5" for 1234567.5, and the three swaps (comma to *, dot to comma, * to dot)
        /// turn it into "1.234.567,5". Zero becomes "0,0", and 1.23456 is rounded to "1,235".
        /// </summary>
        private string FormatNumber(decimal d)
        {
            // The pattern always shows at least one decimal and at most three.
            string str = d.ToString("###,###,###,##0.0##", CultureInfo.InvariantCulture);
            str = str.Replace(",", "*");
            str = str.Replace(".", ",");
            str = str.Replace("*", ".");
            return str;
        }
        /// <summary>
        /// Renders HTML to PDF bytes in memory. Only PageSize 5 selects A5, using a 600 px browser
        /// width for portrait or 900 px for landscape. Every other value gives A4 at 800 px with
        /// the default orientation.
        /// </summary>
        public byte[] HDDTConvertHTML(string stringHTML, int IS_GOC = 0, int PageSize = 4, int IS_IN_NGANG = 0, int iNumBerInv = 1)
        {
            try
            {
                HtmlToPdf htmlToPdfConverter = new HtmlToPdf();
                htmlToPdfConverter.SerialNumber = "YOUR-HIQPDF-SERIAL-NUMBER";
                if (PageSize == 5)
                {
                    htmlToPdfConverter.Document.PageSize = PdfPageSize.A5;
                    if (IS_IN_NGANG == 0)
                    {
                        htmlToPdfConverter.BrowserWidth = 600;
                        htmlToPdfConverter.Document.PageOrientation = PdfPageOrientation.Portrait;
                    }
                    else
                    {
                        htmlToPdfConverter.BrowserWidth = 900;
                        htmlToPdfConverter.Document.PageOrientation = PdfPageOrientation.Landscape;
                    }
                }
                else
                {
                    htmlToPdfConverter.Document.PageSize = PdfPageSize.A4;
                    htmlToPdfConverter.BrowserWidth = 800;
                }
                // Margins are 5 points on every side, and conversion starts automatically once the
                // page has loaded.
                htmlToPdfConverter.Document.Margins = new PdfMargins(5f);
                htmlToPdfConverter.TriggerMode = ConversionTriggerMode.Auto;

                return htmlToPdfConverter.ConvertHtmlToMemory(stringHTML, "");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds invoice attachments for one DHOADONID: a PDF of the invoice, an optional PDF of
        /// the BangKe document, and a zip of the XML files plus the stylesheet. The unzipped
        /// invoice XML is passed back through xmlHoaDon before any header changes. If the invoice
        /// has no file row, it returns true with nothing attached.
        /// </summary>
        public bool CreatFileHDDT(double dhoadonid, bool isChuyenDoi, bool addPDF, ref MailMessage mail, ref string xmlHoaDon, SqlConnection conn)
        {
            try
            {
                string s = "SELECT NOI_DUNG,NOI_DUNG_BANG_KE,T1.* FROM DHOADON_DIENTU_FILE T inner join DHOADON T1 ON T.DHOADONID = T1.DHOADONID WHERE T.DHOADONID = " + dhoadonid.ToString();
                DataTable dataTable = SqlHelper.ExecuteDataset(conn, CommandType.Text, s).Tables[0];
                if (dataTable.Rows.Count > 0)
                {
                    string xmlHoaDon1 = "";
                    string xmlBangKe = "";
                    // The stylesheet comes from the first template row matching the invoice's
                    // DPHATHANH_KHOITAO_TEMPLATEID. If no template row exists, this indexing
                    // throws.
                    string xslTemplate = SqlHelper.ExecuteDataset(conn, CommandType.Text, "SELECT FILE_REPORT_XML FROM DPHATHANH_KHOITAO_TEMPLATE WHERE DPHATHANH_KHOITAO_TEMPLATEID = @DPHATHANH_KHOITAO_TEMPLATEID", new SqlParameter[] { new SqlParameter("@DPHATHANH_KHOITAO_TEMPLATEID", dataTable.Rows[0]["DPHATHANH_KHOITAO_TEMPLATEID"].ToString()) }).Tables[0].Rows[0]["FILE_REPORT_XML"].ToString();
                    if (dataTable.Rows[0]["NOI_DUNG"] != DBNull.Value)
                    {
                        xmlHoaDon1 = Unzip((byte[])dataTable.Rows[0]["NOI_DUNG"]);
                    }
                    if (dataTable.Rows[0]["NOI_DUNG_BANG_KE"] != DBNull.Value)
                    {
                        xmlBangKe = Unzip((byte[])dataTable.Rows[0]["NOI_DUNG_BANG_KE"]);
                    }

                    // An invoice without stored content (NOI_DUNG) is treated as unsigned and the
                    // whole call fails.
                    if (string.IsNullOrEmpty(xmlHoaDon1))
                    {
                        throw new Exception("Hóa đơn chưa ký số DHOADONID =" + dhoadonid.ToString());
                    }
                    xmlHoaDon = xmlHoaDon1;
                    // A "?>" found between index 1 and 99 is taken as the end of a leading
                    // declaration, and everything up to it is cut. In "<?xml
                    // version=\"1.0\"?><inv:invoice>" the "?>" sits at index 19, so the text from
                    // index 21 on is kept.
                    int bomHD = xmlHoaDon1.IndexOf("?>");
                    if (bomHD > 0 && bomHD < 100)
                    {
                        xmlHoaDon1 = xmlHoaDon1.Substring(bomHD + 2);
                    }
                    // If no declaration remains, a UTF-8 declaration and a stylesheet instruction
                    // pointing at mau_hoadon.xslt are prepended. That file name matches the entry
                    // added to the zip below.
                    if (xmlHoaDon1.IndexOf("<?xml version=") < 0)
                    {
                        xmlHoaDon1 = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + xmlHoaDon1;
                    }
                    if (!string.IsNullOrEmpty(xmlBangKe))
                    {
                        int bomBK = xmlBangKe.IndexOf("?>");
                        // Unlike the invoice check, this one also accepts index 0. The BangKe XML
                        // always gets the standard declaration and stylesheet header in place of
                        // whatever header it had.
                        if (bomBK >= 0 && bomBK < 100)
                        {
                            xmlBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + xmlBangKe.Substring(bomBK + 2);
                        }
                        else
                        {
                            xmlBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + xmlBangKe;
                        }
                        // The printType element with value BK is inserted at the start of
                        // viewData, so the shared stylesheet can tell the BangKe document apart
                        // from the invoice.
                        xmlBangKe = xmlBangKe.Replace("<inv:viewData>", "<inv:viewData><inv:printType>BK</inv:printType>");
                    }
                    string noiDungXMLChuyenDoi = "";
                    // In conversion mode a viewData element with printFlag true is inserted before
                    // the closing invoice tag, and that modified XML is what gets rendered.
                    if (isChuyenDoi) noiDungXMLChuyenDoi = xmlHoaDon1.Replace("</inv:invoice>", "<inv:viewData><inv:printFlag>true</inv:printFlag></inv:viewData> </inv:invoice>");

                    int orient = 0, pageSize = 4;
                    XmlReader reader = XmlReader.Create(new StringReader(xslTemplate));

                    XslCompiledTransform xsl = new XslCompiledTransform();
                    xsl.Load(reader);
                    using (StringWriter writer = new StringWriter())
                    {
                        XmlDocument doc = new XmlDocument();
                        if (isChuyenDoi)
                        {
                            doc.LoadXml(noiDungXMLChuyenDoi);
                        }
                        else doc.LoadXml(xmlHoaDon1);

                        // The invoice and the BangKe are both rendered with the same compiled
                        // stylesheet and always on A4 portrait.
                        xsl.Transform(doc, null, writer);
                        string sHTML = writer.ToString();

                        DateTime date = (DateTime)dataTable.Rows[0]["NGAY_HOA_DON"];
                        // The PDF is named SO_HOA_DON_KY_HIEU_ddMMyyyy.pdf. Slashes are removed
                        // from KY_HIEU, and the invoice date is formatted with the invariant
                        // culture.
                        Attachment fileAtt = new System.Net.Mail.Attachment(new MemoryStream(this.HDDTConvertHTML(sHTML, 0, pageSize, orient, 1)), dataTable.Rows[0]["SO_HOA_DON"].ToString() + "_" + dataTable.Rows[0]["KY_HIEU"].ToString().Replace("/", "") + "_" + date.ToString("ddMMyyyy", CultureInfo.InvariantCulture) + ".pdf");

                        mail.Attachments.Add(fileAtt);

                        if (!string.IsNullOrEmpty(xmlBangKe))
                        {

                            using (StringWriter writer1 = new StringWriter())
                            {
                                XmlDocument doc1 = new XmlDocument();
                                doc1.LoadXml(xmlBangKe);

                                xsl.Transform(doc1, null, writer1);
                                sHTML = writer1.ToString();

                                Attachment fileAtt1 = new System.Net.Mail.Attachment(new MemoryStream(this.HDDTConvertHTML(sHTML, 0, pageSize, orient, 1)), "BangKe.pdf");
                                mail.Attachments.Add(fileAtt1);
                            }


                        }
                        try
                        {
                            // The zip bundles the invoice XML (named by SO_HOA_DON), the BangKe
                            // XML when present, and the stylesheet, so the packaged XML can be
                            // viewed with its stylesheet.
                            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                            {
                                MemoryStream streamContent = new MemoryStream(Encoding.UTF8.GetBytes(xmlHoaDon1));
                                zip.AddEntry(dataTable.Rows[0]["SO_HOA_DON"].ToString() + ".xml", "", streamContent);

                                if (!string.IsNullOrEmpty(xmlBangKe))
                                {
                                    MemoryStream streamBangKe = new MemoryStream(Encoding.UTF8.GetBytes(xmlBangKe));
                                    zip.AddEntry("BangKe.xml", "", streamBangKe);
                                }
                                MemoryStream streamTemplate = new MemoryStream(Encoding.UTF8.GetBytes(xslTemplate));
                                zip.AddEntry("mau_hoadon.xslt", "", streamTemplate);

                                var memoryStreamZip = new MemoryStream();
                                zip.Save(memoryStreamZip);

                                // The stream is moved back to the start after Save, so the
                                // attachment reads the whole archive instead of an empty tail.
                                memoryStreamZip.Seek(0, SeekOrigin.Begin);
                                memoryStreamZip.Flush();

                                Attachment fileAtt1 = new System.Net.Mail.Attachment(memoryStreamZip, dataTable.Rows[0]["SO_HOA_DON"].ToString() + "_" + dataTable.Rows[0]["KY_HIEU"].ToString().Replace("/", "") + "_" + date.ToString("ddMMyyyy", CultureInfo.InvariantCulture) + ".zip");
                                mail.Attachments.Add(fileAtt1);
                            }
                        }
                        catch (Exception eZip)
                        {
                            throw eZip;
                        }
                    }


                }
                return true;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Decompresses gzip bytes in 4096-byte chunks until Read returns 0, then decodes the
        /// result as UTF-8. A null input gives an empty string. Any failure is rethrown as a new
        /// exception that carries only the original message.
        /// </summary>
        private string Unzip(byte[] content)
        {
            try
            {
                if (content == null)
                {
                    return string.Empty;
                }
                using (GZipStream stream = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[4096];
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        int count = 0;
                        do
                        {
                            count = stream.Read(buffer, 0, 4096);
                            if (count > 0)
                            {
                                memoryStream.Write(buffer, 0, count);
                            }
                        }
                        while (count > 0);

                        return Encoding.UTF8.GetString(memoryStream.ToArray());
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi Unzip dữ liệu, " + ex.Message);
            }
        }

        /// <summary>
        /// Attaches the rendered PDF and the raw XML for one record, but only when its
        /// TRANG_THAI_KY is 1 (NULL counts as 0). No match leaves the mail unchanged and still
        /// returns true. Any error is logged and turned into false, and attachments added before
        /// the error stay on the mail.
        /// </summary>
        public bool CreatFileBienBan(double DHOADON_BIENBANID, ref MailMessage mail, SqlConnection conn, int PageSize, int IsInNgang)
        {
            try
            {
                string cmdText = "SELECT * FROM DHOADON_BIENBAN WHERE  ISNULL(TRANG_THAI_KY,0)=1  AND DHOADON_BIENBANID = @DHOADON_BIENBANID";
                DataTable tableBB = SqlHelper.ExecuteDataset(conn, CommandType.Text, cmdText, new SqlParameter[] { new SqlParameter("@DHOADON_BIENBANID", DHOADON_BIENBANID.ToString()) }).Tables[0];
                foreach (DataRow row in tableBB.Rows)
                {

                    String sql1 = " SELECT [FILE_REPORT_NAME] ,[FILE_REPORT_XML],LOAI_BIEN_BAN FROM [SBIENBAN_TEMPLATE] WHERE SBIENBAN_TEMPLATEID =@SBIENBAN_TEMPLATEID";

                    // The stylesheet comes from the first SBIENBAN_TEMPLATE row for the record's
                    // template ID. If no row matches, the indexing below throws and the method
                    // returns false.
                    DataSet dataSet = SqlHelper.ExecuteDataset(conn, CommandType.Text, sql1, new SqlParameter[] { new SqlParameter("@SBIENBAN_TEMPLATEID", row["SBIENBAN_TEMPLATEID"].ToString()) });


                    XmlReader readerBB = XmlReader.Create(new StringReader(dataSet.Tables[0].Rows[0]["FILE_REPORT_XML"].ToString()));

                    XslCompiledTransform xslBB = new XslCompiledTransform();
                    xslBB.Load(readerBB);
                    using (StringWriter writer = new StringWriter())
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(row["NOI_DUNG_XML"].ToString());

                        xslBB.Transform(doc, null, writer);
                        string sHTML = writer.ToString();
                        // The PDF uses the caller's PageSize and orientation and is named
                        // SO_BIEN_BAN_BIENBAN.pdf. HtmlToPdf errors propagate to the catch below.
                        Attachment fileAtt = new System.Net.Mail.Attachment(new MemoryStream(this.HDDTConvertHTML(sHTML, 0, PageSize, IsInNgang, 1)), row["SO_BIEN_BAN"].ToString()+"_BIENBAN.pdf");

                        mail.Attachments.Add(fileAtt);

                        // The XML attachment name is SO_BIEN_BAN followed by "_.xml". For record
                        // number 15 that gives "15_.xml".
                        string NoiDungHoaDon_XML = row["SO_BIEN_BAN"].ToString() + "_" + ".xml";

                        MemoryStream streamNoiDungXML = new MemoryStream(Encoding.UTF8.GetBytes(row["NOI_DUNG_XML"].ToString()));
                        Attachment fileNoiDung_XML = new Attachment(streamNoiDungXML, NoiDungHoaDon_XML);
                        mail.Attachments.Add(fileNoiDung_XML);
                    }
                    readerBB.Close();
                    readerBB.Dispose();
                }

                return true;
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
                return false;
            }
        }
    }
}
