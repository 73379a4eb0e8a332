/*
 * Sends invoice notification emails for a set of tax codes and records each send's outcome in the
 * DHOADON_EMAIL table. SendEmail collects the tax codes, either from the SDONVI table or from a
 * comma- or semicolon-separated config value. It queues one thread-pool work item per code and
 * blocks until every item has finished. Each item runs SendEmail_MST, which loads the HTML
 * templates and mail settings for that code, runs the configured query, and passes every resulting
 * row to SendMailRowAsync to build and send it through SMTP or Exchange Web Services. Row IDs and
 * failures are gathered in two lists that SendEmail_MST writes back in one batch; when async SMTP
 * sending is on, the SendCompleted callbacks record successful sends instead.
 */
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.ConfigService;
using BRAVOVIA.SERVICE.COMMON.SQL;
using MultipleInstanceService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    /// <summary>
    /// One instance holds one service configuration and logger and is used from several thread-pool
    /// threads at once, so per-tax-code and per-row state is kept in locals and in InputObject
    /// rather than in fields.
    /// </summary>
    public class EMAIL_SENDER
    {
        /// <summary>
        /// Full service configuration; SendEmail reads the connection string, service name and
        /// email settings from it, and the completion callbacks read the connection string again
        /// when they run.
        /// </summary>
        private EINVSERVICEConfig eivConfig { get; set; }
        /// <summary>
        /// Same object as eivConfig.configServiceEmail; SendEmail reads the query text, version and
        /// sending flags from it for every tax code.
        /// </summary>
        private ConfigServiceEmail config { get; set; }
        /// <summary>
        /// Shared by every worker thread and callback; the constructor replaces this default with
        /// the logger it is given.
        /// </summary>
        private Logger loggerEmail = new Logger(ServiceType.SendEmail, true);

        /// <summary>
        /// Takes the email settings from eivConfig.configServiceEmail, so that section must be set
        /// for SendEmail to get past reading MailType.
        /// </summary>
        public EMAIL_SENDER(EINVSERVICEConfig eivConfig, Logger loggerEmail)
        {
            this.eivConfig = eivConfig;
            this.config = eivConfig.configServiceEmail;
            this.loggerEmail = loggerEmail;
        }

        /// <summary>
        /// Formats a decimal with dots as thousands separators and a comma as the decimal mark, by
        /// formatting in the invariant culture and then swapping the two symbols. One to three
        /// decimals are kept, with rounding: 1234567.5 gives "1,234,567.5", then "1*234*567.5",
        /// "1*234*567,5" and finally "1.234.567,5"; 0 gives "0,0" and 2.34567 gives "2,346".
        /// </summary>
        private static string FormatNumber(decimal d)
        {
            try
            {
                var str1 = d.ToString("###,###,###,##0.0##", System.Globalization.CultureInfo.InvariantCulture);
                // The temporary '*' keeps the comma-to-dot and dot-to-comma swaps from undoing
                // each other.
                str1 = str1.Replace(",", "*");
                str1 = str1.Replace(".", ",");
                str1 = str1.Replace("*", ".");

                return str1;
            }
            catch (Exception ex)
            {
                // The method is static, so it logs through ServiceCommon instead of the instance
                // logger, then rethrows to the caller.
                ServiceCommon.LogError("FormatNumber Error", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Fills {ColumnName} placeholders in NoiDung with the row's values. DateTime columns
        /// become dd/MM/yyyy, decimal columns go through FormatNumber, other types use ToString,
        /// and DBNull becomes an empty string. Every occurrence of a placeholder is replaced, and
        /// placeholders without a matching column stay as they are. For example, "Invoice
        /// {SO_HOA_DON}" with SO_HOA_DON = 123 becomes "Invoice 123".
        /// </summary>
        private static string GetDataFromTemplate(DataRow dr, string NoiDung)
        {
            // A fixed culture keeps the "/" date separator independent of the machine's regional
            // settings.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");

            foreach (DataColumn col in dr.Table.Columns)
            {
                string strValue = string.Empty;

                if (dr[col.ColumnName] != DBNull.Value)
                {
                    if (col.DataType == typeof(DateTime))
                        strValue = ((DateTime)dr[col.ColumnName]).ToString("dd/MM/yyyy", culture);
                    else if (col.DataType == typeof(decimal))
                        strValue = FormatNumber((decimal)dr[col.ColumnName]);
                    else
                        strValue = dr[col.ColumnName].ToString();

                    // URL-encodes MA_XAC_THUC, so a space arrives as '+' and '&' as %26 wherever
                    // the template places the value.
                    if (col.ColumnName.Equals("MA_XAC_THUC")) strValue = HttpUtility.UrlEncode(strValue);
                }

                // Also runs for DBNull, so a placeholder for a null column is removed rather than
                // left in the text.
                NoiDung = NoiDung.Replace("{" + col.ColumnName + "}", strValue);
            }

            return NoiDung;
        }

        /// <summary>
        /// Returns the MA_DV of every SDONVI row whose MA_DV is neither null nor blank, in the
        /// order the query returns them; duplicates are kept and each one gets its own work item in
        /// SendEmail.
        /// </summary>
        private static List<string> GetTaxcodeFromDatabase(string ConnectionString)
        {
            List<string> TaxCodes = new List<string>();

            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string sqlQuery = "Select MA_DV From SDONVI Where MA_DV is not null And LTrim(RTrim(MA_DV))<>''";
                var ds = SqlHelper.ExecuteDataset(conn, CommandType.Text, sqlQuery);
                var dtSource = ds.Tables[0];

                if (dtSource != null)
                {
                    foreach (DataRow dr in dtSource.Rows)
                        TaxCodes.Add(Checking.CheckNullString(dr["MA_DV"]));
                }
            }

            return TaxCodes;
        }

        /// <summary>
        /// Runs one sending pass over all configured tax codes. Exceptions raised while gathering
        /// codes or queuing work are logged here rather than propagated.
        /// </summary>
        public void SendEmail()
        {
            try
            {
                loggerEmail.WriteLog("ThreadPool >>>");

                // With the database option the list comes from SDONVI; otherwise it comes from the
                // TaxCode setting.
                bool IsConfigTaxcodeInDb = eivConfig.configServiceEmail.IsConfigTaxcodeInDb;
                List<string> TaxCodes = new List<string>();

                if (IsConfigTaxcodeInDb)
                {
                    TaxCodes = GetTaxcodeFromDatabase(eivConfig.configService.ConnectionString);
                }
                else
                {
                    char[] splitter = new char[] { ',', ';' };
                    // Splits on ',' and ';', trims each part and drops empty ones: " A, B;;C ,"
                    // gives [A, B, C].
                    TaxCodes = eivConfig.configServiceEmail.TaxCode.Trim().Split(splitter).Select(x => x.Trim()).Where(x => !x.Equals("")).ToList();
                }

                // Computed once and passed to every work item; when true, each tax code
                // authenticates against Exchange and sends through it instead of SMTP.
                bool IsSendMailByExchangeService = config.MailType == ConfigServiceEmail.ConnectMailType.ExchangeService;

                // Counts work items still running. Each item decrements it atomically, and the
                // item that brings it to zero signals resetEvent; with three tax codes the
                // decrements give 2, 1, 0, and only the third sets the event.
                int toProcess = TaxCodes.Count;
                using (ManualResetEvent resetEvent = new ManualResetEvent(false))
                {
                    foreach (string mst in TaxCodes)
                    {
                        // The lambda captures the foreach variable mst; since C# 5 each iteration
                        // gets its own variable, so every work item sees its own tax code.
                        ThreadPool.QueueUserWorkItem(x =>
                        {
                            // BccEmail is passed as an empty string because SendEmail_MST
                            // overwrites it with the value from LoadEmailConfig.
                            // config.IsSendMailAsync arrives as IsSpeedupSendMail, which selects
                            // SmtpClient.SendAsync.
                            SendEmail_MST(eivConfig.configService.IsSendByTNCNEmail, mst, eivConfig.configService.ConnectionString, eivConfig.configService.ServiceName,
                                config.SqlQuery, config.Version, "", config.IsSendChuyenDoi, config.IsSendPdf, config.NotSendAttackFile, false, config.IsUseQRCode,
                                config.IsSendMailAsync, IsSendMailByExchangeService, eivConfig.configServiceEmail.IsSmtpOnlyConfigWithRootTaxCode);

                            // Runs after SendEmail_MST returns, so the countdown depends on that
                            // method catching its own exceptions, which it logs in its catch
                            // block.
                            if (Interlocked.Decrement(ref toProcess) == 0) resetEvent.Set();
                        });
                    }

                    // Skipped for an empty list because no work item would ever set the event and
                    // WaitOne would block forever.
                    if (TaxCodes.Count > 0) resetEvent.WaitOne();
                }

                loggerEmail.WriteLog("ThreadPool <<<");
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
            }
        }

        /// <summary>
        /// Processes one tax code. It loads the two optional template sets from the Template folder
        /// beside the executable, loads the mail settings for the tax code and runs SqlQuery with
        /// the tax code as {0}. It then passes each returned row to SendMailRowAsync and writes the
        /// collected results to DHOADON_EMAIL. Any exception is logged in the catch block and the
        /// connection is closed in finally, so a failure for one tax code leaves the others
        /// running.
        /// </summary>
        private void SendEmail_MST(bool IsSendTNCNEmail, string TaxCode, string ConnectionString, string ServiceName, string SqlQuery, string AppVersion, string BccEmail, bool IsSendChuyenDoi, bool IsSendPdf, bool NotSendAttackFile, bool chbSendAttCancel, bool IsUseQRCode,
            bool IsSpeedupSendMail = false, bool IsSendMailByExchangeService = false, bool IsSmtpOnlyConfigWithRootTaxCode = false)
        {
            SqlConnection conn = new SqlConnection(ConnectionString);
            try
            {
                // These ServicePointManager settings are process-wide, so every worker thread
                // assigns the same values: a server certificate is accepted only when there are no
                // SSL policy errors, and TLS 1.0, 1.1 and 1.2 are enabled.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // This connection serves the row query and the batch updates; the finally block
                // closes and disposes whichever instance conn holds, including on the early
                // returns.
                using (conn = new SqlConnection(ConnectionString))
                {
                    loggerEmail.WriteLog(string.Format("[ >>> {0}", TaxCode));

                    // Templates are found relative to the executable's directory, not the current
                    // working directory.
                    string startupPath = Path.GetDirectoryName(Application.ExecutablePath);

                    string contentTemplateEmail1 = "";
                    TemplateEmailConfig1 templateEmailConfig1 = null;
                    string contentTemplateEmail1_Subject = "";
                    string pathTemplateEmail1 = Path.Combine(startupPath, "Template", "TemplateEmail1.html");
                    // Each template file is optional: a missing HTML or subject file leaves an
                    // empty string, and a missing JSON config leaves null, which SendMailRowAsync
                    // checks before using a config.
                    if (File.Exists(pathTemplateEmail1))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail1))
                        {
                            contentTemplateEmail1 = reader.ReadToEnd();
                        }
                    }
                    string pathTemplateEmail1_Config = Path.Combine(startupPath, "Template", "TemplateEmail1_Config.json");
                    if (File.Exists(pathTemplateEmail1_Config))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail1_Config))
                        {
                            using (JsonReader reader1 = new JsonTextReader(reader))
                            {
                                JsonSerializer serializer = new JsonSerializer();
                                // Json.NET maps the file's properties onto TemplateEmailConfig1;
                                // SendMailRowAsync later reads its SplitDatetime settings and
                                // IsAttachFile.
                                templateEmailConfig1 = serializer.Deserialize<TemplateEmailConfig1>(reader1);
                            }
                        }
                    }
                    string pathTemplateEmail1_Subject = Path.Combine(startupPath, "Template", "TemplateEmail1_Subject.txt");
                    if (File.Exists(pathTemplateEmail1_Subject))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail1_Subject))
                        {
                            contentTemplateEmail1_Subject = reader.ReadToEnd();
                        }
                    }

                    // The second set mirrors the first; SendMailRowAsync uses set 1 for EMAIL_TYPE
                    // 1 and set 2 for EMAIL_TYPE 2, except for MA_LOAI_HOA_DON 07.
                    string contentTemplateEmail2 = "";
                    TemplateEmailConfig2 templateEmailConfig2 = null;
                    string contentTemplateEmail2_Subject = "";
                    string pathTemplateEmail2 = Path.Combine(startupPath, "Template", "TemplateEmail2.html");
                    if (File.Exists(pathTemplateEmail2))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail2))
                        {
                            contentTemplateEmail2 = reader.ReadToEnd();
                        }
                    }
                    string pathTemplateEmail2_Config = Path.Combine(startupPath, "Template", "TemplateEmail2_Config.json");
                    if (File.Exists(pathTemplateEmail2_Config))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail2_Config))
                        {
                            using (JsonReader reader1 = new JsonTextReader(reader))
                            {
                                JsonSerializer serializer = new JsonSerializer();
                                templateEmailConfig2 = serializer.Deserialize<TemplateEmailConfig2>(reader1);
                            }
                        }
                    }
                    string pathTemplateEmail2_Subject = Path.Combine(startupPath, "Template", "TemplateEmail2_Subject.txt");
                    if (File.Exists(pathTemplateEmail2_Subject))
                    {
                        using (StreamReader reader = new StreamReader(pathTemplateEmail2_Subject))
                        {
                            contentTemplateEmail2_Subject = reader.ReadToEnd();
                        }
                    }

                    // When IsSmtpOnlyConfigWithRootTaxCode is set, a code with a dash must have it
                    // at index 10, and mail settings are loaded for the first ten characters.
                    // "1234567890-001" loads settings for "1234567890", while "12345-01" throws;
                    // codes without a dash are used unchanged.
                    string rootTaxCode = TaxCode;
                    if (IsSmtpOnlyConfigWithRootTaxCode)
                    {
                        if (TaxCode.Contains("-"))
                        {
                            if (TaxCode.IndexOf("-") == 10)
                                rootTaxCode = TaxCode.Substring(0, 10);
                            else
                                throw new Exception("MST không đúng định dạng khi load cấu hình theo MST cha!");
                        }
                    }

                    // Fills the SMTP host, port, sender, credentials, SSL flag, default template
                    // and its file name and subject, the TNCN cancellation templates, and BccEmail
                    // for rootTaxCode. A false result throws, the catch below logs it, and no rows
                    // are sent for this tax code.
                    if (!ServiceCommon.LoadEmailConfig(ConnectionString, rootTaxCode, out string eHost, out int ePort, out string eFromMail, out string eEmailUser, out string eEmailPwd,
                    out bool eIsUseSSL, out string eTemplate, out string eTemplateFile, out string eTemplateSubject, IsSendTNCNEmail, out string contentTemplateTNCNHuy, out string contentTemplateTNCNHuySubject, out string contentTemplateFileTNCNHuy,
                    out BccEmail))
                    {
                        throw new Exception("Load cấu hình lỗi!");
                    }

                    // Every row's DHOADON_EMAILID goes into the first list and every failure into
                    // the second. Rows are handled one after another on this thread, so only this
                    // thread touches the lists.
                    List<string> lstAll__DHOADON_EMAILID = new List<string>();
                    List<ErrorSendMail> lstErr__DHOADON_EMAILID = new List<ErrorSendMail>();

                    // SqlQuery is a composite format string whose {0} receives the tax code, so
                    // any other literal braces in it must be doubled.
                    string sqlQuery = string.Format(SqlQuery, TaxCode);
                    var ds = SqlHelper.ExecuteDataset(conn, CommandType.Text, sqlQuery);
                    var dtSource = ds.Tables[0];

                    // Without DHOADON_EMAILID no result could be written back, so the tax code is
                    // skipped after logging.
                    if (!dtSource.Columns.Contains("DHOADON_EMAILID"))
                    {
                        loggerEmail.WriteErrorLog("Column DHOADON_EMAILID do not exist.");
                        return;
                    }

                    // In async mode, successful sends are recorded by the SendCompleted callbacks,
                    // not by the batch update below.
                    bool IsSendMailWithAsyncMethod = IsSpeedupSendMail;

                    int iCount = -1;

                    // The ExchangeService object is always created but is configured and used only
                    // when IsSendMailByExchangeService is true.
                    ExchangeService service = new ExchangeService();
                    loggerEmail.WriteLog(string.Format("[ >>> {0}", IsSendMailByExchangeService.ToString()));

                    if (IsSendMailByExchangeService)
                    {
                        try
                        {
                            loggerEmail.WriteLog(string.Format("[ >>> {0}", "isExchangeService"));
                            service.Credentials = new NetworkCredential(eEmailUser, eEmailPwd);
                            // Autodiscover finds the Exchange endpoint from the user name taken as
                            // an email address. If it fails, the tax code is abandoned after
                            // logging and no row status changes.
                            service.AutodiscoverUrl(eEmailUser);
                        }
                        catch (Exception ex)
                        {
                            loggerEmail.WriteErrorLog("Error when AutodiscoverUrl. Details: " + ex.Message);
                            return;
                        }
                    }

                    foreach (DataRow dr in dtSource.Rows)
                    {
                        iCount += 1;
                        // A new SmtpClient is made for each row. When eHost is empty the client
                        // keeps its default host and delivery settings but still receives the
                        // credentials.
                        SmtpClient smtp = new SmtpClient();
                        if (eHost != "")
                        {
                            smtp.Host = eHost;
                            // Type.GetType("Mono.Runtime") is null when not running on Mono, so
                            // only then is the service point's idle time set to 1 ms.
                            if (Type.GetType("Mono.Runtime") == null) smtp.ServicePoint.MaxIdleTime = 1;
                            smtp.EnableSsl = eIsUseSSL;
                            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                            smtp.UseDefaultCredentials = false;
                            // Ports outside 1 to 65535 leave the client's default port.
                            if (ePort > 0 && ePort <= ushort.MaxValue) smtp.Port = ePort;
                        }
                        smtp.Credentials = new NetworkCredential(eEmailUser, eEmailPwd);

                        EmailMessage exEmailMessage = null;
                        // With Exchange, each row gets its own EmailMessage bound to the shared
                        // service.
                        if (IsSendMailByExchangeService) exEmailMessage = new EmailMessage(service);

                        // NotSendAttackFile is inverted into SendAttackFile here. The default
                        // template, template file and subject from LoadEmailConfig are what the
                        // row uses when EMAIL_TYPE is neither 1 nor 2.
                        var inp = new InputObject(
                            IsSendMailWithAsyncMethod,
                            dr, eTemplate, eTemplateFile, eTemplateSubject, lstAll__DHOADON_EMAILID, lstErr__DHOADON_EMAILID,
                            smtp, eFromMail, BccEmail, AppVersion, IsSendChuyenDoi, IsSendPdf, !NotSendAttackFile,
                            IsUseQRCode, pathTemplateEmail1, contentTemplateEmail1, contentTemplateEmail1_Subject,
                            templateEmailConfig1, pathTemplateEmail2, contentTemplateEmail2, contentTemplateEmail2_Subject,
                            templateEmailConfig2, conn, exEmailMessage, contentTemplateTNCNHuy, contentTemplateTNCNHuySubject, contentTemplateFileTNCNHuy
                            );

                        // Runs synchronously for each row; only the network send may be
                        // asynchronous, when IsSendMailWithAsyncMethod is set. The lists are
                        // passed by ref, but the method only adds items to them.
                        this.SendMailRowAsync(inp, ref lstAll__DHOADON_EMAILID, ref lstErr__DHOADON_EMAILID);
                    }

                    // BeginTransaction below needs an open connection.
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // In sync mode both successes and failures are written. In async mode this
                    // block runs only when rows failed before sending, and only those failures are
                    // written here.
                    if (!IsSendMailWithAsyncMethod || lstErr__DHOADON_EMAILID.Count > 0)
                    {
                        #region Callback

                        /////////////////// SET LẠI TRẠNG THÁI KHÔNG GỬI ĐƯỢC EMAIL
                        List<string> lstErrID = lstErr__DHOADON_EMAILID.Select(x => x.DHOADON_EMAILID).ToList();

                        if (lstErrID.Count > 0)
                        {
                            // Only IDs that parse as long go into the IN list, so 12, x and 15
                            // become "12,15".
                            string DHOADON_EMAILID = string.Join(",", lstErrID.Where(x => long.TryParse(x, out _)));
                            string query1 = "Select * from DHOADON_EMAIL WHERE DHOADON_EMAILID in ({0})";
                            query1 = string.Format(query1, DHOADON_EMAILID);

                            using (DataSet ds1 = SqlHelper.ExecuteDataset(conn, query1, "DHOADON_EMAIL"))
                            {
                                if (ds1.Tables.Count > 0)
                                {
                                    // The failure status is -1, or 5 for V1, the same values the
                                    // async callbacks write on error.
                                    int errorSendMail = -1;
                                    if (AppVersion.Equals("V1"))
                                    {
                                        errorSendMail = 5;
                                    }

                                    foreach (ErrorSendMail errorSend in lstErr__DHOADON_EMAILID)
                                    {
                                        DataTable dt = ds1.Tables[0];
                                        // Matches the loaded row by its ID; an ID absent from the
                                        // loaded table leaves nothing to update.
                                        DataRow[] drSelect = dt.Select("DHOADON_EMAILID=" + errorSend.DHOADON_EMAILID);
                                        if (drSelect.Length > 0)
                                        {
                                            drSelect[0]["EMAIL_ERRORSEND"] = errorSend.ErrorDetail;
                                            drSelect[0]["EMAIL_ISSEND"] = errorSendMail;
                                            drSelect[0]["MAY_CAP_NHAT"] = System.Environment.MachineName;
                                            drSelect[0]["TEN_SERVICE"] = ServiceName;
                                            drSelect[0]["NGAY_CAP_NHAT"] = DateTime.Now;
                                            drSelect[0]["EMAIL_SENDTIME"] = DateTime.Now;
                                            // Each attempt raises EMAIL_COUNTSEND by one, whatever
                                            // the outcome.
                                            drSelect[0]["EMAIL_COUNTSEND"] = Checking.CheckNullInt(drSelect[0]["EMAIL_COUNTSEND"]) + 1;
                                        }
                                    }

                                    // UpdateDataSet writes the modified rows inside one
                                    // transaction, so all failure updates for this tax code commit
                                    // together.
                                    using (SqlTransaction tran1 = conn.BeginTransaction())
                                    {
                                        SqlHelper.UpdateDataSet(query1, "DHOADON_EMAIL", ds1, tran1);
                                        tran1.Commit();
                                    }
                                }
                            }
                        }

                        /////////////////// SET LẠI TRẠNG THÁI GỬI THÀNH CÔNG CỦA EMAIL
                        List<string> lstCorrectId = lstAll__DHOADON_EMAILID.Where(x => !lstErrID.Contains(x)).ToList();

                        // Successes are written here only in sync mode; in async mode the
                        // callbacks record them as each send completes.
                        if (lstCorrectId.Count > 0 && !IsSendMailWithAsyncMethod)
                        {
                            string DHOADON_EMAILID1 = string.Join(",", lstCorrectId.Where(x => long.TryParse(x, out _)));
                            string query2 = "Select * from DHOADON_EMAIL WHERE DHOADON_EMAILID in ({0})";
                            query2 = string.Format(query2, DHOADON_EMAILID1);
                            using (DataSet ds2 = SqlHelper.ExecuteDataset(conn, query2, "DHOADON_EMAIL"))
                            {
                                if (ds2.Tables.Count > 0)
                                {
                                    // The success status is 1, or 2 for V1, matching the
                                    // callbacks' success values.
                                    int errorSendMail = 1;
                                    if (AppVersion.Equals("V1"))
                                    {
                                        errorSendMail = 2;
                                    }

                                    foreach (string str in lstCorrectId)
                                    {
                                        DataTable dt = ds2.Tables[0];
                                        DataRow[] drSelect = dt.Select("DHOADON_EMAILID=" + str);
                                        if (drSelect.Length > 0)
                                        {
                                            drSelect[0]["EMAIL_ISSEND"] = errorSendMail;
                                            drSelect[0]["MAY_CAP_NHAT"] = System.Environment.MachineName;
                                            drSelect[0]["TEN_SERVICE"] = ServiceName;
                                            drSelect[0]["NGAY_CAP_NHAT"] = DateTime.Now;
                                            drSelect[0]["EMAIL_SENDTIME"] = DateTime.Now;
                                            drSelect[0]["EMAIL_COUNTSEND"] = Checking.CheckNullInt(drSelect[0]["EMAIL_COUNTSEND"]) + 1;
                                        }
                                    }

                                    // All success updates for this tax code commit in a single
                                    // transaction, after the failure updates have been committed.
                                    using (SqlTransaction tran = conn.BeginTransaction())
                                    {
                                        SqlHelper.UpdateDataSet(query2, "DHOADON_EMAIL", ds2, tran);
                                        tran.Commit();
                                    }
                                }
                            }
                        }

                        lstErrID = null;
                        lstCorrectId = null;
                        #endregion
                    }

                    // Closes the bracket opened by the "[ >>>" log line for this tax code.
                    loggerEmail.WriteLog("]");

                    // Drops references to the templates, credentials and row data, then forces a
                    // garbage collection before the work item ends.
                    templateEmailConfig1 = null;
                    templateEmailConfig2 = null;
                    pathTemplateEmail1 = null;
                    contentTemplateEmail1_Subject = null;
                    contentTemplateEmail1 = null;
                    pathTemplateEmail2 = null;
                    contentTemplateEmail2_Subject = null;
                    contentTemplateEmail2 = null;
                    eTemplate = null;
                    eTemplateFile = null;
                    eTemplateSubject = null;
                    eEmailPwd = null;
                    eHost = null;
                    eFromMail = null;
                    eEmailUser = null;
                    ////////////////////////////
                    dtSource.Dispose();
                    lstAll__DHOADON_EMAILID = null;
                    lstErr__DHOADON_EMAILID = null;
                    ////////////////////////////
                    service = null;
                    GC.Collect();
                }
            }
            catch (Exception ex)
            {
                // Logs any failure for this tax code without rethrowing, so SendEmail's countdown
                // still reaches zero.
                loggerEmail.WriteErrorLog(ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the using block.
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Builds and sends the email for one query row on the caller's thread; only the network
        /// send may be asynchronous. The row's ID is added to lstAll__DHOADON_EMAILID before
        /// anything can fail. Any exception while building or sending adds an ErrorSendMail to
        /// lstErr__DHOADON_EMAILID instead of propagating. Columns read without a Columns.Contains
        /// check must be present, or the row fails.
        /// </summary>
        private void SendMailRowAsync(InputObject iObj, ref List<string> lstAll__DHOADON_EMAILID, ref List<ErrorSendMail> lstErr__DHOADON_EMAILID)
        {
            loggerEmail.WriteLog("***");

            // Read before the try block so the catch block can attach the ID to the error record.
            string DHOADON_EMAILID = Checking.CheckNullString(iObj.dr["DHOADON_EMAILID"]);
            lstAll__DHOADON_EMAILID.Add(DHOADON_EMAILID);

            try
            {
                string GUID_DHOADON = Checking.CheckNullString(iObj.dr["GUID_DHOADON"]);
                string DHOADONID = Checking.CheckNullString(iObj.dr["DHOADONID"]);
                string BEN_BAN_MA_DV = Checking.CheckNullString(iObj.dr["BEN_BAN_MA_DV"]);
                int EMAIL_ISSEND = Checking.CheckNullInt(iObj.dr["EMAIL_ISSEND"]);
                string MAU_SO = Checking.CheckNullString(iObj.dr["MAU_SO"]);
                string KY_HIEU = Checking.CheckNullString(iObj.dr["KY_HIEU"]);
                string SO_HOA_DON = Checking.CheckNullString(iObj.dr["SO_HOA_DON"]);
                // A DBNull invoice date makes this cast throw, and the row is recorded as failed.
                DateTime NGAY_HOA_DON = (DateTime)iObj.dr["NGAY_HOA_DON"];
                string BEN_BAN_TEN_DV = Checking.CheckNullString(iObj.dr["BEN_BAN_TEN_DV"]);
                string MA_DV = Checking.CheckNullString(iObj.dr["MA_DV"]);
                string EMAIL_TO = Checking.CheckNullString(iObj.dr["EMAIL_TO"]);

                string MA_QR_CODE = "";
                object NOI_DUNG = null;
                object NOI_DUNG_TXN = null;
                object NOI_DUNG_BANG_KE = null;
                int IS_A5 = 0;
                int IS_IN_NGANG = 0;
                string FILE_REPORT_XML = "";
                string FILE_PREVIEW_DATA_STR = "";

                // Optional columns are read only when the query returns them; otherwise the
                // defaults above remain.
                if (iObj.dr.Table.Columns.Contains("MA_QR_CODE")) MA_QR_CODE = Checking.CheckNullString(iObj.dr["MA_QR_CODE"]);
                if (iObj.dr.Table.Columns.Contains("NOI_DUNG")) NOI_DUNG = iObj.dr["NOI_DUNG"];
                if (iObj.dr.Table.Columns.Contains("NOI_DUNG_TXN")) NOI_DUNG_TXN = iObj.dr["NOI_DUNG_TXN"];
                if (iObj.dr.Table.Columns.Contains("NOI_DUNG_BANG_KE")) NOI_DUNG_BANG_KE = iObj.dr["NOI_DUNG_BANG_KE"];
                if (iObj.dr.Table.Columns.Contains("IS_A5")) IS_A5 = Checking.CheckNullInt(iObj.dr["IS_A5"]);
                if (iObj.dr.Table.Columns.Contains("IS_IN_NGANG")) IS_IN_NGANG = Checking.CheckNullInt(iObj.dr["IS_IN_NGANG"]);
                if (iObj.dr.Table.Columns.Contains("FILE_REPORT_XML")) FILE_REPORT_XML = Checking.CheckNullString(iObj.dr["FILE_REPORT_XML"]);
                if (iObj.dr.Table.Columns.Contains("FILE_PREVIEW_DATA1"))
                {
                    object FILE_PREVIEW_DATA = iObj.dr["FILE_PREVIEW_DATA1"];
                    // FILE_PREVIEW_DATA1 holds bytes that are decoded as UTF-8 text for the V2
                    // attachment builder.
                    FILE_PREVIEW_DATA_STR = Encoding.UTF8.GetString((byte[])FILE_PREVIEW_DATA);
                }

                int EMAIL_TYPE = Checking.CheckNullInt(iObj.dr["EMAIL_TYPE"]);
                bool isTemplateFileHtml = false;
                string contentTemplate = iObj.contentTemplate;
                string contentTemplateFile = iObj.contentTemplateFile;
                string contentTemplateSubject = iObj.contentTemplateSubject;
                string subject = "";

                // Default subject, kept only when no subject template is configured and EMAIL_TYPE
                // is neither 1 nor 2.
                subject = "Hóa đơn điện tử số " + SO_HOA_DON + " được gửi từ " + BEN_BAN_TEN_DV + " - MST: " + MA_DV;
                if (!string.IsNullOrEmpty(contentTemplateSubject))
                {
                    // A configured subject template replaces the default, with its {ColumnName}
                    // placeholders filled from the row.
                    subject = GetDataFromTemplate(iObj.dr, contentTemplateSubject);
                }

                MailMessage eMailMessage = new MailMessage();
                eMailMessage.Subject = subject;
                // MailAddress throws on a malformed sender, which fails the row.
                eMailMessage.From = new MailAddress(iObj.eFromMail.Trim());
                eMailMessage.IsBodyHtml = true;

                bool IsAttachPdfFile = false;
                bool IsAttachConvertFile = false;
                bool IsSendAttackFile = false;

                string OutputXml = "";

                if (iObj.IsSendChuyenDoi) IsAttachConvertFile = true;
                if (iObj.IsSendPdf) IsAttachPdfFile = true;
                if (iObj.SendAttackFile) IsSendAttackFile = true;

                // TRANG_THAI_DIEU_CHINH 2 or 6 forces the EMAIL_TYPE 2 path, whatever EMAIL_TYPE
                // the row carries.
                int TRANG_THAI_DIEU_CHINH = Checking.CheckNullInt(iObj.dr["TRANG_THAI_DIEU_CHINH"]);
                if (TRANG_THAI_DIEU_CHINH == 2 || TRANG_THAI_DIEU_CHINH == 6)
                    EMAIL_TYPE = 2;

                // EMAIL_TYPE 1 replaces the default template and subject with template set 1.
                if (EMAIL_TYPE == 1)
                {
                    contentTemplate = "";
                    contentTemplateFile = "";
                    contentTemplateSubject = "";

                    // Template Email GNT
                    contentTemplateFile = iObj.pathTemplateEmail1;
                    contentTemplate = iObj.contentTemplateEmail1;

                    if (iObj.templateEmailConfig1 != null)
                    {
                        // When the config asks for a split date and its DataField column exists,
                        // the value is parsed and its day, month and year replace the three
                        // configured markers. Day 5 becomes "05" and month 3 becomes "03"; if
                        // parsing fails, the markers are removed.
                        if (iObj.templateEmailConfig1.SplitDatetime.SplitDateToDayMonthYear)
                        {
                            if (iObj.dr.Table.Columns.Contains(iObj.templateEmailConfig1.SplitDatetime.DataField))
                            {
                                StringBuilder sbContent1 = new StringBuilder(contentTemplate);
                                // DateTime.TryParse on the value's string form uses the current
                                // culture, so parsing follows the machine's date format.
                                bool res = DateTime.TryParse(iObj.dr[iObj.templateEmailConfig1.SplitDatetime.DataField].ToString(), out DateTime outD);
                                if (res)
                                {
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkDay, outD.Day.ToString("00"));
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkMonth, outD.Month.ToString("00"));
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkYear, outD.Year.ToString("0000"));
                                }
                                else
                                {
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkDay, "");
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkMonth, "");
                                    sbContent1.Replace(iObj.templateEmailConfig1.SplitDatetime.MarkYear, "");
                                }
                                contentTemplate = sbContent1.ToString();
                            }

                        }
                    }

                    contentTemplateSubject = iObj.contentTemplateEmail1_Subject;
                    // The subject file is a composite format string: {0} is SO_HOA_DON, {1} is
                    // BEN_BAN_TEN_DV and {2} is MA_DV. Row placeholders must use doubled braces,
                    // such as {{MA_DV}}, which Format turns into {MA_DV} for the loop below to
                    // fill. A missing subject file yields an empty subject.
                    contentTemplateSubject = string.Format(contentTemplateSubject, SO_HOA_DON, BEN_BAN_TEN_DV, MA_DV);

                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");

                    // Same substitution as GetDataFromTemplate, applied to the subject only; the
                    // body is filled later.
                    foreach (DataColumn col in iObj.dr.Table.Columns)
                    {
                        string strValue = string.Empty;

                        if (iObj.dr[col.ColumnName] != DBNull.Value)
                        {
                            if (col.DataType == typeof(DateTime))
                                strValue = ((DateTime)iObj.dr[col.ColumnName]).ToString("dd/MM/yyyy", culture);
                            else if (col.DataType == typeof(decimal))
                                strValue = FormatNumber((decimal)iObj.dr[col.ColumnName]);
                            else
                                strValue = Checking.CheckNullString(iObj.dr[col.ColumnName]);

                            if (col.ColumnName.Equals("MA_XAC_THUC")) strValue = HttpUtility.UrlEncode(strValue);
                            contentTemplateSubject = contentTemplateSubject.Replace("{" + col.ColumnName + "}", strValue);
                        }
                        else
                        {
                            contentTemplateSubject = contentTemplateSubject.Replace("{" + col.ColumnName + "}", "");
                        }
                    }
                    eMailMessage.Subject = contentTemplateSubject;
                }
                else if (EMAIL_TYPE == 2)
                {
                    contentTemplate = "";
                    contentTemplateFile = "";
                    contentTemplateSubject = "";

                    // Template Email TCTN
                    string MA_LOAI_HOA_DON = Checking.CheckNullString(iObj.dr["MA_LOAI_HOA_DON"]);

                    // Invoice type 07 uses the TNCN cancellation templates from LoadEmailConfig
                    // without a string.Format step, and clears NOI_DUNG_TXN so the V2 builder gets
                    // no TXN content.
                    if (MA_LOAI_HOA_DON == "07")
                    {
                        NOI_DUNG_TXN = null;
                        contentTemplateFile = iObj.contentTemplateFileTNCNHuy;
                        contentTemplate = iObj.contentTemplateTNCNHuy;
                        contentTemplateSubject = iObj.contentTemplateTNCNHuySubject;
                    }
                    else
                    {
                        // Template Email TCTN
                        contentTemplateFile = iObj.pathTemplateEmail2;
                        // Other types use template set 2, whose subject follows the same {0} to
                        // {2} format rule as set 1.
                        contentTemplate = iObj.contentTemplateEmail2;
                        contentTemplateSubject = iObj.contentTemplateEmail2_Subject;
                        contentTemplateSubject = string.Format(contentTemplateSubject, SO_HOA_DON, BEN_BAN_TEN_DV, MA_DV);
                    }

                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
                    // Same column substitution as in the EMAIL_TYPE 1 branch, applied to the set 2
                    // or cancellation subject.
                    foreach (DataColumn col in iObj.dr.Table.Columns)
                    {
                        string strValue = string.Empty;

                        if (iObj.dr[col.ColumnName] != DBNull.Value)
                        {
                            if (col.DataType == typeof(DateTime))
                                strValue = ((DateTime)iObj.dr[col.ColumnName]).ToString("dd/MM/yyyy", culture);
                            else if (col.DataType == typeof(decimal))
                                strValue = FormatNumber((decimal)iObj.dr[col.ColumnName]);
                            else
                                strValue = Checking.CheckNullString(iObj.dr[col.ColumnName]);

                            if (col.ColumnName.Equals("MA_XAC_THUC")) strValue = HttpUtility.UrlEncode(strValue);
                            contentTemplateSubject = contentTemplateSubject.Replace("{" + col.ColumnName + "}", strValue);
                        }
                        else
                        {
                            contentTemplateSubject = contentTemplateSubject.Replace("{" + col.ColumnName + "}", "");
                        }
                    }
                    eMailMessage.Subject = contentTemplateSubject;
                }

                // Only a template file name ending exactly in ".html" selects placeholder
                // substitution; any other extension sends the template through the XSL transform.
                // For EMAIL_TYPE 1 and 2 the name is a Template folder path; for other types it
                // comes from LoadEmailConfig.
                if (Path.GetExtension(contentTemplateFile).Equals(".html")) isTemplateFileHtml = true;

                // Tells the attachment builders that the row took the EMAIL_TYPE 2 path, including
                // rows forced there by TRANG_THAI_DIEU_CHINH.
                bool isTCTN = (EMAIL_TYPE == 2);

                loggerEmail.WriteLog(">>> UNZIP");

                // V1 builds attachments from the NOI_DUNG text values and the zipped byte columns,
                // V2 from byte columns. Any other version logs and returns without recording an
                // error for the row.
                if (iObj.AppVersion.Equals("V1"))
                {
                    bool? isChuyenDoi = null;
                    string NOI_DUNG_STR = Checking.CheckNullString(NOI_DUNG);
                    string NOI_DUNG_BANG_KE_STR = Checking.CheckNullString(NOI_DUNG_BANG_KE);
                    object NOI_DUNG_SRC = DBNull.Value;
                    object NOI_DUNG_BANG_KE_SRC = DBNull.Value;
                    if (iObj.dr.Table.Columns.Contains("NOI_DUNG_ZIP"))
                        NOI_DUNG_SRC = iObj.dr["NOI_DUNG_ZIP"];
                    if (iObj.dr.Table.Columns.Contains("NOI_DUNG_BANG_KE_ZIP"))
                        NOI_DUNG_BANG_KE_SRC = iObj.dr["NOI_DUNG_BANG_KE_ZIP"];

                    // A DBNull or missing zip column becomes an empty array.
                    byte[] NOI_DUNG_BYTE = NOI_DUNG_SRC == System.DBNull.Value ? new byte[0] : (byte[])NOI_DUNG_SRC;
                    byte[] NOI_DUNG_BANG_KE_BYTE = NOI_DUNG_BANG_KE_SRC == System.DBNull.Value ? new byte[0] : (byte[])NOI_DUNG_BANG_KE_SRC;
                  
                    // isChuyenDoi stays null, not false, when both zip arrays are empty.
                    if (NOI_DUNG_BYTE.Length > 0 || NOI_DUNG_BANG_KE_BYTE.Length > 0)
                        isChuyenDoi = true;

                    // The builder adds attachments to eMailMessage and fills OutputXml, which the
                    // XSL path uses for the body. DHOADONID must parse as a double, or the row
                    // fails; a false result also fails the row.
                    if (!DB_READER.CreatFileHDDT_V1(iObj.IsUseQRCode, double.Parse(DHOADONID), IsAttachConvertFile, IsAttachPdfFile, ref eMailMessage, ref OutputXml,
                        IS_A5, IS_IN_NGANG, FILE_REPORT_XML, isChuyenDoi, NOI_DUNG_STR, NOI_DUNG_BANG_KE_STR, NOI_DUNG_BYTE, NOI_DUNG_BANG_KE_BYTE,
                        MA_QR_CODE, NGAY_HOA_DON, SO_HOA_DON, MAU_SO, KY_HIEU, isTCTN))
                    {
                        throw new Exception("Không tạo được file đính kèm.");
                    }
                }
                else if (iObj.AppVersion.Equals("V2"))
                {

                    // For EMAIL_TYPE above 0, attachments are skipped only when both template
                    // configs are loaded and both set IsAttachFile to false. A config that failed
                    // to load is null, and null != false counts as allowing attachments. Rows with
                    // EMAIL_TYPE 0 or below always get attachments.
                    bool _isAttach = true;
                    if (EMAIL_TYPE > 0)
                    {
                        // either one of the settings set no attach file, attach file does not appear on email
                        _isAttach = false;
                        if (iObj.templateEmailConfig1?.IsAttachFile != false)
                            _isAttach = true;

                        if (iObj.templateEmailConfig2?.IsAttachFile != false)
                            _isAttach = true;
                    }

                    if (_isAttach)
                    {
                        // DBNull becomes an empty array, while a null from a missing column or
                        // from the 07 case stays null after the cast.
                        byte[] NOI_DUNG_BYTE = NOI_DUNG == DBNull.Value ? new byte[0] : (byte[])NOI_DUNG;
                        byte[] NOI_DUNG_TXN_BYTE = NOI_DUNG_TXN == DBNull.Value ? new byte[0] : (byte[])NOI_DUNG_TXN;
                        byte[] NOI_DUNG_BANG_KE_BYTE = NOI_DUNG_BANG_KE == DBNull.Value ? new byte[0] : (byte[])NOI_DUNG_BANG_KE;

                        // Same contract as the V1 builder: attachments go into eMailMessage,
                        // OutputXml is filled, and a false result fails the row.
                        if (!DB_READER.CreatFileHDDT_V2(iObj.IsUseQRCode, MA_QR_CODE, SO_HOA_DON, MAU_SO, KY_HIEU, NGAY_HOA_DON, NOI_DUNG_BYTE, NOI_DUNG_BANG_KE_BYTE,
                            IS_A5, IS_IN_NGANG, FILE_REPORT_XML, double.Parse(DHOADONID), IsAttachConvertFile, IsAttachPdfFile,
                            ref eMailMessage, ref OutputXml, isTCTN, NOI_DUNG_TXN_BYTE, FILE_PREVIEW_DATA_STR, IsSendAttackFile))
                        {
                            throw new Exception("Không tạo được file đính kèm.");
                        }
                    }
                }
                else
                {
                    loggerEmail.WriteErrorLog("VersionSvr is null or empty.");
                    return;
                }

                StringBuilder contentTemplateSb = new StringBuilder(contentTemplate);

                // HTML templates get the same {ColumnName} substitution as the subjects.
                if (isTemplateFileHtml)
                {
                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");

                    foreach (DataColumn col in iObj.dr.Table.Columns)
                    {
                        string strValue = string.Empty;

                        if (iObj.dr[col.ColumnName] != DBNull.Value)
                        {
                            if (col.DataType == typeof(DateTime))
                                strValue = ((DateTime)iObj.dr[col.ColumnName]).ToString("dd/MM/yyyy", culture);
                            else if (col.DataType == typeof(decimal))
                                strValue = FormatNumber((decimal)iObj.dr[col.ColumnName]);
                            else
                                strValue = Checking.CheckNullString(iObj.dr[col.ColumnName]);

                            if (col.ColumnName.Equals("MA_XAC_THUC")) strValue = HttpUtility.UrlEncode(strValue);
                            contentTemplateSb.Replace("{" + col.ColumnName + "}", strValue);
                        }
                        else
                        {
                            contentTemplateSb.Replace("{" + col.ColumnName + "}", "");
                        }
                    }

                    eMailMessage.Body = contentTemplateSb.ToString();
                }
                else
                {
                    string strStyle = "";
                    string strHTML = "";

                    // Non-HTML templates are applied to OutputXml by XSL_TRANSFORMER. On success
                    // the strStyle output becomes the body; on failure the strHTML output is
                    // logged as the error text, the body stays empty and the mail is still sent.
                    if (XSL_TRANSFORMER.XmlToHTMLString(OutputXml, contentTemplateSb.ToString(), out strStyle, out strHTML))
                    {
                        eMailMessage.Body = strStyle;
                    }
                    else
                    {
                        loggerEmail.WriteErrorLog("XSL_TRANSFORMER --> XmlToHTMLString(...): " + strHTML);
                    }
                }

                char[] splitter = new char[] { ',', ';' };
                // Recipients are split on ',' and ';' in the same way as the tax codes.
                string[] toAddress = EMAIL_TO.Trim().Split(splitter).Select(x => x.Trim()).ToArray();

                foreach (string address in toAddress)
                {
                    if (address.Trim().Length == 0)
                    {
                        continue;
                    }


                    try
                    {
                        // The MailAddress is built only as a format check, and an entry it rejects
                        // is skipped silently; an EMAIL_TO with one valid and one malformed
                        // address yields one recipient.
                        MailAddress mAddress = new MailAddress(address.Trim());
                    }
                    catch
                    {
                        continue;
                    }

                    eMailMessage.To.Add(address.Trim());
                }

                // With no usable recipient, the row is recorded as failed with its own message and
                // nothing is sent.
                if (eMailMessage.To.Count == 0)
                {
                    ErrorSendMail errObj = new ErrorSendMail();

                    errObj.DHOADON_EMAILID = DHOADON_EMAILID;
                    errObj.ErrorDetail = "Đinh dạng E-Mail không đúng";

                    lstErr__DHOADON_EMAILID.Add(errObj);
                    return;
                }

                if (!string.IsNullOrEmpty(iObj.BccEmail))
                {
                    // Bcc entries are split the same way but not checked first, so a malformed one
                    // makes Bcc.Add throw and fails the row.
                    List<string> bccAddresses = iObj.BccEmail.Trim().Split(splitter).Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                    foreach (var address in bccAddresses)
                    {
                        eMailMessage.Bcc.Add(address);
                    }
                }

                ////////////

                bool isSaveCopy = true;
                bool isWithExEmailMessage = false;

                if (iObj.exEmailMessage != null)
                    isWithExEmailMessage = true;

                if (isWithExEmailMessage)
                {
                    // The Exchange message copies sender, recipients, subject, body and
                    // attachments from the MailMessage just built, so one build step serves both
                    // sending paths.
                    var bodyType = eMailMessage.IsBodyHtml ? BodyType.HTML : BodyType.Text;
                    iObj.exEmailMessage.From = eMailMessage.From.Address;
                    iObj.exEmailMessage.ToRecipients.AddRange(eMailMessage.To.Select(x => x.Address).ToList());
                    iObj.exEmailMessage.BccRecipients.AddRange(eMailMessage.Bcc.Select(x => x.Address).ToList());

                    iObj.exEmailMessage.Subject = eMailMessage.Subject;
                    iObj.exEmailMessage.Body = new MessageBody(bodyType, eMailMessage.Body);

                    // Attachments are passed on as name and content-stream pairs taken from the
                    // MailMessage.
                    List<object[]> AttachmentsList = eMailMessage.Attachments.Select(x => new object[] { x.Name, x.ContentStream }).ToList();

                    foreach (object[] att in AttachmentsList)
                        iObj.exEmailMessage.Attachments.AddFileAttachment(att[0] as string, att[1] as Stream);
                }

                /////////////
                if(EMAIL_TYPE == 0)
                {
                    // An EMAIL_TYPE 0 email without attachments is only logged and is still sent.
                    if(eMailMessage.Attachments.Count == 0)
                    {
                        loggerEmail.WriteErrorLog("Không có file đính kèm DHOADON_EMAILID=" + DHOADON_EMAILID);
                    }
                }

                try
                {
                    if (iObj.AppVersion.Equals("V1"))
                    {
                        // V1 sends only rows whose EMAIL_ISSEND is 1 or 5; other values send
                        // nothing and add no error entry.
                        int Status = EMAIL_ISSEND;
                        loggerEmail.WriteLog(">>> Status: " + Status.ToString());
                        loggerEmail.WriteLog(">>> Version: " + iObj.AppVersion);
                        if (Status == 1 || Status == 5)
                        {
                            loggerEmail.WriteLog("Bắt đầu gửi email " + eMailMessage.To + " số hóa đơn " + SO_HOA_DON + " mst " + MA_DV);

                            if (isWithExEmailMessage)
                            {
                                loggerEmail.WriteLog(">>> SENDING (ex)");
                                // isSaveCopy is always true here, so Exchange sends use
                                // SendAndSaveCopy.
                                if (isSaveCopy)
                                    iObj.exEmailMessage.SendAndSaveCopy();
                                else
                                    iObj.exEmailMessage.Send();
                            }
                            else
                            {
                                if (iObj.IsSendMailWithAsyncMethod)
                                {
                                    string userToken = DHOADON_EMAILID;
                                    loggerEmail.WriteLog(">>> SENDING (speedup)");
                                    // SendAsync returns at once; the completion handler receives
                                    // DHOADON_EMAILID as UserState and writes the row's status
                                    // with V1 values.
                                    iObj.smtp.SendAsync(eMailMessage, userToken);
                                    iObj.smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback_V1);
                                }
                                else
                                {
                                    loggerEmail.WriteLog(">>> SENDING");
                                    // The synchronous V1 send waits at most 60000 ms (60 s).
                                    iObj.smtp.Timeout = 60000;
                                    iObj.smtp.Send(eMailMessage);
                                }
                            }

                            loggerEmail.WriteLog("Đã gửi email " + eMailMessage.To + " số hóa đơn " + SO_HOA_DON + " mst " + MA_DV);
                        }
                    }
                    else if (iObj.AppVersion.Equals("V2"))
                    {
                        int Status = EMAIL_ISSEND;

                        // V2 sends only rows whose EMAIL_ISSEND is 0 or -1; other values send
                        // nothing and add no error entry.
                        if (Status == 0 || Status == -1)
                        {
                            if (isWithExEmailMessage)
                            {
                                loggerEmail.WriteLog(">>> SENDING (ex)");
                                if (isSaveCopy)
                                    iObj.exEmailMessage.SendAndSaveCopy();
                                else
                                    iObj.exEmailMessage.Send();
                            }
                            else
                            {
                                if (iObj.IsSendMailWithAsyncMethod)
                                {
                                    string userToken = DHOADON_EMAILID;
                                    loggerEmail.WriteLog(">>> SENDING (speedup)");
                                    // V2 async sends are completed by SendCompletedCallback_V2,
                                    // which writes V2 status values.
                                    iObj.smtp.SendAsync(eMailMessage, userToken);
                                    iObj.smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback_V2);
                                }
                                else
                                {
                                    loggerEmail.WriteLog(">>> SENDING");
                                    // With no Timeout assigned, the synchronous V2 send uses the
                                    // SmtpClient default of 100000 ms.
                                    iObj.smtp.Send(eMailMessage);
                                }
                            }

                            loggerEmail.WriteLog(string.Format(">>> SENT TO {0} | SELLER_TC: {1} | ({2} {3} {4}) | E_TYPE = {5}", eMailMessage.To, MA_DV, SO_HOA_DON, MAU_SO, KY_HIEU, EMAIL_TYPE));
                        }
                    }
                    else
                    {
                        loggerEmail.WriteErrorLog("VersionSvr Is Nothing.");
                    }
                }
                catch (Exception ex)
                {
                    // Rewraps send failures with the row ID appended to the message; the outer
                    // catch stores this wrapped message and its stack as the error detail.
                    throw new Exception(ex.Message + " | DHOADON_EMAILID=" + DHOADON_EMAILID);
                }

                #region clear resources
                // Releases the InputObject's references once the row is done; this block is
                // skipped when the row fails.
                iObj.templateEmailConfig1 = null;
                iObj.templateEmailConfig2 = null;
                iObj.dr = null;
                iObj.smtp = null;
                iObj.contentTemplate = iObj.contentTemplateFile = iObj.contentTemplateSubject = null;
                iObj.eFromMail = iObj.BccEmail = iObj.AppVersion = null;
                iObj.contentTemplateEmail1 = iObj.pathTemplateEmail1 = iObj.contentTemplateEmail1_Subject = null;
                iObj.contentTemplateEmail2 = iObj.pathTemplateEmail2 = iObj.contentTemplateEmail2_Subject = null;
                iObj.conn = null;
                iObj = null;
                #endregion
            }
            catch (Exception ex)
            {
                // Every failure while building or sending becomes an error entry, so
                // SendEmail_MST's batch update marks the row as failed.
                loggerEmail.WriteErrorLog(ex);
                ErrorSendMail errObj = new ErrorSendMail();
                errObj.DHOADON_EMAILID = DHOADON_EMAILID;
                errObj.ErrorDetail = GetErrorDetail(ex);
                lstErr__DHOADON_EMAILID.Add(errObj);
            }
        }

        /// <summary>
        /// Completion handler for V1 async sends. The stored EMAIL_ISSEND depends on e.Error: 5
        /// with the exception text when it is set, otherwise 2, the same values the batch update
        /// uses for V1.
        /// </summary>
        private void SendCompletedCallback_V1(object sender, AsyncCompletedEventArgs e)
        {
            string DHOADON_EMAILID = (string)e.UserState;
            int EMAIL_ISSEND = 5;
            string EMAIL_ERRORSEND = "";

            if (e.Cancelled)
            {
                EMAIL_ISSEND = 0;
            }
            if (e.Error != null)
            {
                EMAIL_ISSEND = 5;
                EMAIL_ERRORSEND = e.Error.ToString();
            }
            else
            {
                EMAIL_ISSEND = 2;
            }

            loggerEmail.WriteLog("DHOADON_EMAILID:" + DHOADON_EMAILID + " -- EMAIL_ISSEND: " + EMAIL_ISSEND.ToString() + " --> " + EMAIL_ERRORSEND);

            #region Update
            try
            {
                // Opens its own connection from the configuration, because it runs when the send
                // completes, possibly after SendEmail_MST has closed the tax code's connection.
                string ConnectionString = eivConfig.configService.ConnectionString;
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    string query = "Select * from DHOADON_EMAIL WHERE DHOADON_EMAILID='{0}'";
                    // Single quotes in the ID are doubled for the quoted literal, so a'b becomes
                    // 'a''b'.
                    query = string.Format(query, DHOADON_EMAILID?.Replace("'", "''"));

                    using (DataSet ds = SqlHelper.ExecuteDataset(conn, query, "DHOADON_EMAIL"))
                    {
                        // An ID with no matching row leaves the table unchanged.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow drSelect = ds.Tables[0].Rows[0];
                            drSelect["EMAIL_ERRORSEND"] = EMAIL_ERRORSEND;
                            drSelect["EMAIL_ISSEND"] = EMAIL_ISSEND;
                            drSelect["MAY_CAP_NHAT"] = Environment.MachineName;
                            drSelect["TEN_SERVICE"] = eivConfig.configService.ServiceName;
                            drSelect["NGAY_CAP_NHAT"] = DateTime.Now;
                            drSelect["EMAIL_SENDTIME"] = DateTime.Now;
                            // Raises the send count by one, as the batch update does.
                            drSelect["EMAIL_COUNTSEND"] = Checking.CheckNullInt(drSelect["EMAIL_COUNTSEND"]) + 1;

                            using (SqlTransaction tran = conn.BeginTransaction())
                            {
                                SqlHelper.UpdateDataSet(query, "DHOADON_EMAIL", ds, tran);
                                tran.Commit();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so none leaves the event handler.
                loggerEmail.WriteErrorLog(ex);
            }


            #endregion
        }

        /// <summary>
        /// Completion handler for V2 async sends: -1 with the exception text when e.Error is set,
        /// otherwise 1, matching the V2 values in the batch update. The row update follows the same
        /// steps as in SendCompletedCallback_V1.
        /// </summary>
        private void SendCompletedCallback_V2(object sender, AsyncCompletedEventArgs e)
        {
            string DHOADON_EMAILID = (string)e.UserState;
            int EMAIL_ISSEND = -1;
            string EMAIL_ERRORSEND = "";

            if (e.Cancelled)
            {
                EMAIL_ISSEND = -1;
                EMAIL_ERRORSEND = "Canceled";
            }
            if (e.Error != null)
            {
                EMAIL_ISSEND = -1;
                EMAIL_ERRORSEND = e.Error.ToString();
            }
            else
            {
                EMAIL_ISSEND = 1;
            }

            loggerEmail.WriteLog("DHOADON_EMAILID:" + DHOADON_EMAILID + " -- EMAIL_ISSEND: " + EMAIL_ISSEND.ToString() + " --> " + EMAIL_ERRORSEND);

            #region Update
            try
            {
                string ConnectionString = eivConfig.configService.ConnectionString;
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    string query = "Select * from DHOADON_EMAIL WHERE DHOADON_EMAILID='{0}'";
                    // Single quotes in the ID are doubled, as in SendCompletedCallback_V1.
                    query = string.Format(query, DHOADON_EMAILID?.Replace("'", "''"));

                    using (DataSet ds = SqlHelper.ExecuteDataset(conn, query, "DHOADON_EMAIL"))
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow drSelect = ds.Tables[0].Rows[0];
                            drSelect["EMAIL_ERRORSEND"] = EMAIL_ERRORSEND;
                            drSelect["EMAIL_ISSEND"] = EMAIL_ISSEND;
                            drSelect["MAY_CAP_NHAT"] = Environment.MachineName;
                            drSelect["TEN_SERVICE"] = eivConfig.configService.ServiceName;
                            drSelect["NGAY_CAP_NHAT"] = DateTime.Now;
                            drSelect["EMAIL_SENDTIME"] = DateTime.Now;
                            drSelect["EMAIL_COUNTSEND"] = Checking.CheckNullInt(drSelect["EMAIL_COUNTSEND"]) + 1;

                            using (SqlTransaction tran = conn.BeginTransaction())
                            {
                                SqlHelper.UpdateDataSet(query, "DHOADON_EMAIL", ds, tran);
                                tran.Commit();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
            }


            #endregion
        }

        /// <summary>
        /// Combines the message and stack trace, adding the inner exception's full text when there
        /// is one; the batch update stores the result in EMAIL_ERRORSEND.
        /// </summary>
        private string GetErrorDetail(Exception ex)
        {
            string ErrorDetail = ex.InnerException == null ? "Message: " + ex.Message + "; Stack: " + ex.StackTrace : "Message: " + ex.Message + "; Stack: " + ex.StackTrace + "; Inner: " + ex.InnerException.ToString();
            return ErrorDetail;
        }

        /// <summary>
        /// Bundles everything one row needs: the row, the mail client and settings from
        /// LoadEmailConfig, the loaded template sets, the service flags and the optional Exchange
        /// message. One instance is created per row and is cleared at the end of a successful send.
        /// </summary>
        private class InputObject
        {
            /// <summary>
            /// Selects SmtpClient.SendAsync with the completion callbacks instead of the blocking
            /// Send.
            /// </summary>
            public bool IsSendMailWithAsyncMethod;
            public DataRow dr;

            /// <summary>
            /// Default template from LoadEmailConfig, used when EMAIL_TYPE is neither 1 nor 2.
            /// </summary>
            public String contentTemplate;
            /// <summary>
            /// TNCN cancellation template, used for EMAIL_TYPE 2 rows with MA_LOAI_HOA_DON 07.
            /// </summary>
            public String contentTemplateTNCNHuy;
            /// <summary>
            /// Its extension decides between placeholder substitution (.html) and the XSL
            /// transform.
            /// </summary>
            public string contentTemplateFile;
            public string contentTemplateSubject;
            public string contentTemplateTNCNHuySubject;
            public string contentTemplateFileTNCNHuy;

            public SmtpClient smtp;
            public string eFromMail;
            public string BccEmail;
            public string AppVersion;

            public bool IsSendChuyenDoi;
            public bool IsSendPdf;
            public bool IsUseQRCode;
            /// <summary>
            /// Inverse of the NotSendAttackFile config flag.
            /// </summary>
            public bool SendAttackFile;

            public string pathTemplateEmail1;       // GNT
            public string contentTemplateEmail1;    // GNT
            public string contentTemplateEmail1_Subject;
            public TemplateEmailConfig1 templateEmailConfig1;

            public string pathTemplateEmail2;       // TCTN
            public string contentTemplateEmail2;    // TCTN
            public string contentTemplateEmail2_Subject;
            public TemplateEmailConfig2 templateEmailConfig2;

            public SqlConnection conn;

            /// <summary>
            /// Null unless sending through Exchange; when set, it selects the Exchange path in
            /// SendMailRowAsync.
            /// </summary>
            public EmailMessage exEmailMessage;

            public InputObject(bool IsSendMailWithAsyncMethod, DataRow dr, String contentTemplate,
                string contentTemplateFile, string contentTemplateSubject, List<string> lstAll__DHOADON_EMAILID, List<ErrorSendMail> lstErr__DHOADON_EMAILID,
                SmtpClient smtp, string eFromMail, string BccEmail, string AppVersion,
                bool IsSendChuyenDoi, bool IsSendPdf, bool SendAttackFile, bool IsUseQRCode, string pathTemplateEmail1,
                string contentTemplateEmail1, string contentTemplateEmail1_Subject, TemplateEmailConfig1 templateEmailConfig1,
                string pathTemplateEmail2, string contentTemplateEmail2, string contentTemplateEmail2_Subject, TemplateEmailConfig2 templateEmailConfig2,
                SqlConnection conn, EmailMessage exEmailMessage,
                string contentTemplateTNCNHuy, string contentTemplateTNCNHuySubject, string contentTemplateFileTNCNHuy
                )
            {
                this.IsSendMailWithAsyncMethod = IsSendMailWithAsyncMethod;
                this.dr = dr;
                this.contentTemplate = contentTemplate;
                this.contentTemplateFile = contentTemplateFile;
                this.contentTemplateSubject = contentTemplateSubject;

                this.smtp = smtp;
                this.eFromMail = eFromMail;
                this.BccEmail = BccEmail;
                this.AppVersion = AppVersion;

                this.IsSendChuyenDoi = IsSendChuyenDoi;
                this.IsSendPdf = IsSendPdf;
                this.SendAttackFile = SendAttackFile;
                this.IsUseQRCode = IsUseQRCode;

                this.pathTemplateEmail1 = pathTemplateEmail1;
                this.contentTemplateEmail1 = contentTemplateEmail1;
                this.contentTemplateEmail1_Subject = contentTemplateEmail1_Subject;
                this.templateEmailConfig1 = templateEmailConfig1;
                this.pathTemplateEmail2 = pathTemplateEmail2;
                this.contentTemplateEmail2 = contentTemplateEmail2;
                this.contentTemplateEmail2_Subject = contentTemplateEmail2_Subject;
                this.templateEmailConfig2 = templateEmailConfig2;
                this.conn = conn;

                this.contentTemplateTNCNHuy = contentTemplateTNCNHuy;
                this.contentTemplateTNCNHuySubject = contentTemplateTNCNHuySubject;
                this.contentTemplateFileTNCNHuy = contentTemplateFileTNCNHuy;

                this.exEmailMessage = exEmailMessage;
            }
        }

        /// <summary>
        /// Pairs a DHOADON_EMAILID with the text written to EMAIL_ERRORSEND when the batch update
        /// marks that row as failed.
        /// </summary>
        private class ErrorSendMail
        {
            public string DHOADON_EMAILID { get; set; }
            public string ErrorDetail { get; set; }
            public ErrorSendMail() { }
        }
    }
}
