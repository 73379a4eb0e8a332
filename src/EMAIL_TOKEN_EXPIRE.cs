/*
 * Sends e-mail warnings about digital certificates whose expiry date falls near today, one message
 * per tax code that has such certificates. SendEmail uses the same send switch and tax-code
 * sources as the transmission warning. For each tax code it finds the certificates of the latest
 * accepted registration, keeps those inside the configured date window, and mails their serial
 * numbers and dates. SMTP settings are loaded per tax code, with built-in fallback values when
 * loading fails. Each tax code runs in its own try block, so a failure is logged and the loop
 * moves on to the next code.
 */
using BRAVOVIA.SERVICE.COMMON;

using BRAVOVIA.SERVICE.COMMON.SQL;
using BRAVOVIA.SERVICE.COMMON.ConfigService;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data;

using System.Globalization;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public class EMAIL_TOKEN_EXPIRE
    {
        private BRAVOVIA.SERVICE.COMMON.EINVSERVICEConfig eivConfig { get; set; }
        private BRAVOVIA.SERVICE.COMMON.ConfigService.ConfigToken config { get; set; }
        /// <summary>
        /// The constructor overwrites this default with the logger it is given.
        /// </summary>
        private Logger loggerEmail = new Logger(ServiceType.Email, true);
        public EMAIL_TOKEN_EXPIRE(BRAVOVIA.SERVICE.COMMON.EINVSERVICEConfig eivConfig, Logger loggerEmail)
        {
            this.eivConfig = eivConfig;
            config = eivConfig.ConfigToken;
            this.loggerEmail = loggerEmail;
        }
        public void SendEmail()
        {
            try
            {
                if (!eivConfig.ConfigToken.IsSendMail)
                {
                    loggerEmail.WriteLog("Khong cau hinh gui canh bao CKS >>>");
                    return;
                }

                loggerEmail.WriteLog("Send warning token >>>");
                bool IsDataTaxcodeFromDatabase = eivConfig.configServiceEmail.IsConfigTaxcodeInDb;
                List<string> TaxcodeList = new List<string>();
                if (IsDataTaxcodeFromDatabase)
                {
                    TaxcodeList = GetTaxcodeFromDatabase(eivConfig.configService.ConnectionString);
                }
                else
                {
                    // Same parsing as the transmission warning: split on comma or semicolon, trim
                    // each part, drop blanks.
                    TaxcodeList = eivConfig.configServiceEmail.TaxCode.Trim().Split(new char[] { ',', ';' }).Select(_ => _.Trim()).Where(x => !x.Equals("")).ToList();
                }
                // Each tax code is handled on its own, with its own connection, query, date check
                // and message.
                foreach (var item in TaxcodeList)
                {
                    try
                    {
                        int Port = 587;
                        string Host = "";
                        string FromEmail = "";
                        string Password = "";
                        bool EnableSsl = false;
                        string checkTaxcode = item;
                        List<string> Seri = new List<string>();
                        List<string> ExpireDate = new List<string>();
                        // These are process-wide settings, and every iteration assigns them again
                        // with the same values.
                        ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        {
                            return sslPolicyErrors == SslPolicyErrors.None;
                        };
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        using (SqlConnection sqlConn = new SqlConnection(eivConfig.configService.ConnectionString))
                        {
                            // The inner query picks the one most recent DDKSD_VOI_CQTHUE row for
                            // this MA_DV with TRANG_THAI_TRUYEN_NHAN = 9, ordered by
                            // NGAY_THONG_BAO_THUE_CHAP_NHAN. The outer query returns every
                            // certificate row under it. FORMAT produces a dd-MM-yyyy string that
                            // is parsed back below, so the time of day is lost.
                            string sqlSelect = @"Select *,FORMAT (DEN_NGAY, 'dd-MM-yyyy') as CHECK_DATE from DDKSD_VOI_CQTHUE_CHUNGTHUSO where DDKSD_VOI_CQTHUEID in(SELECT TOP 1 DDKSD_VOI_CQTHUEID from DDKSD_VOI_CQTHUE where MA_DV = @MA_DV and TRANG_THAI_TRUYEN_NHAN = 9 order by NGAY_THONG_BAO_THUE_CHAP_NHAN DESC)";

                            DataSet ds = new DataSet();
                            using (SqlCommand cmdSelect = new SqlCommand(sqlSelect, sqlConn))
                            {
                                // The tax code goes in as a parameter, not as text spliced into
                                // the SQL.
                                cmdSelect.Parameters.AddWithValue("@MA_DV", (object)checkTaxcode ?? DBNull.Value);
                                SqlDataAdapter dataAdap = new SqlDataAdapter(cmdSelect);
                                dataAdap.Fill(ds, "DDKSD_VOI_CQTHUE_CHUNGTHUSO");
                            }
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                                {
                                    // A certificate is kept when its expiry is strictly after now
                                    // minus beforeDate days and strictly before now plus afterDate
                                    // days. With beforeDate 5 and afterDate 30, a certificate
                                    // expiring in 10 days or expired 3 days ago is kept, but one
                                    // expired 7 days ago or expiring in 40 days is not. The parsed
                                    // date is midnight while DateTime.Now has the current time, so
                                    // the boundary days depend on the hour of the run.
                                    if (DateTime.ParseExact
                                        (ds.Tables[0].Rows[i]["CHECK_DATE"].ToString(),
                                        "dd-MM-yyyy", CultureInfo.InvariantCulture) > DateTime.Now.AddDays(-eivConfig.ConfigToken.beforeDate) &&
                                        DateTime.ParseExact(ds.Tables[0].Rows[i]["CHECK_DATE"].ToString(),
                                                                                    "dd-MM-yyyy", CultureInfo.InvariantCulture) < DateTime.Now.AddDays(eivConfig.ConfigToken.afterDate))
                                    {
                                        // Seri and ExpireDate are parallel lists: one index holds
                                        // one certificate's serial and its dd-MM-yyyy date.
                                        Seri.Add(ds.Tables[0].Rows[i]["SERI"].ToString());
                                        ExpireDate.Add(ds.Tables[0].Rows[i]["CHECK_DATE"].ToString());
                                    }
                                }
                            }
                            // No certificate in the window means no mail for this tax code.
                            // Continue still leaves the using block, so the connection is
                            // disposed.
                            if (Seri.Count == 0)
                                continue;

                            // When this tax code's mail settings cannot be loaded, the built-in
                            // sender, password, host, port and SSL values below are used, so the
                            // warning still goes out.
                            if (
                                !ServiceCommon.LoadEmailConfig(eivConfig.configService.ConnectionString, checkTaxcode, 
                                out Host, 
                                out Port, 
                                out FromEmail, 
                                out _, 
                                out Password, 
                                out EnableSsl, 
                                out _,
                                out _, 
                                out _,
                                eivConfig.configService.IsSendByTNCNEmail, 
                                out _,
                                out _,
                                out _,
                                out _))
                            {
                                FromEmail = "alert@mail.example";
                                Password = "<SMTP_PASSWORD>";
                                Host = "mail.example";
                                Port = 587;
                                EnableSsl = true;
                            }

                            MailMessage mail = new MailMessage();
                            SmtpClient client = new SmtpClient();
                            string from = FromEmail, to = eivConfig.ConfigToken.email, ccEmail = eivConfig.ConfigToken.ccEmail, pwd = Password, host = Host;
                            char[] splitter = { ',', ';' };
                            mail.From = new MailAddress(from);

                            if (!string.IsNullOrEmpty(to))
                            {
                                List<string> mailTo = to.Trim().Split(splitter).Select(_ => _.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                                foreach (var item1 in mailTo)
                                    mail.To.Add(item1);
                            }
                            if (!string.IsNullOrEmpty(ccEmail))
                            {
                                List<string> mailCC = ccEmail.Trim().Split(splitter).Select(_ => _.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                                foreach (var item1 in mailCC)
                                    mail.CC.Add(item1);
                                // The fixed monitoring address is added only when a CC list is
                                // configured.
                                mail.CC.Add("monitor@mail.example");
                            }
                            mail.Subject = eivConfig.ConfigToken.emailSubject;
                            if (mail.Subject == "")
                                mail.Subject = "THÔNG BÁO GIA HẠN CHỨNG THƯ SỐ.";
                            // "/n" marks a line break and becomes Environment.NewLine just before
                            // the body is assigned. Each certificate adds one line with its serial
                            // and expiry date.
                            string body = "Mst " + checkTaxcode + " có cks sắp hết hạn cần gia hạn để đảm bảo không gián đoạn quá trình xuất hóa đơn. /n ";
                            for (int i = 0; i < Seri.Count; i++)
                            {
                                body += " Seri: " + Seri[i] + " ngày hết hạn: " + ExpireDate[i] + "/n";
                            }
                            body = body.Replace("/n", Environment.NewLine);
                            mail.Body = body;
                            client.Port = Port;
                            client.Host = host;

                            if (EnableSsl) client.EnableSsl = true;
                            else client.EnableSsl = false;
                            client.UseDefaultCredentials = false;
                            client.Credentials = new NetworkCredential(from, pwd);
                            client.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // A failed send throws into the per-tax-code catch, which logs it and
                            // goes on with the next code.
                            client.Send(mail);

                        }
                    }
                    catch (Exception ex)
                    {
                        loggerEmail.WriteErrorLog(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
            }
        }
        /// <summary>
        /// Same as the helper in the transmission warning: returns every non-blank MA_DV from
        /// SDONVI, untrimmed.
        /// </summary>
        private static List<string> GetTaxcodeFromDatabase(string ConnectionString)
        {
            List<string> lstTaxcode = new List<string>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                string sqlstr = $@"Select MA_DV From SDONVI Where MA_DV is not null And LTrim(RTrim(MA_DV))<>''";
                DataTable dataTable = SqlHelper.ExecuteDataset(conn, CommandType.Text, sqlstr).Tables[0];

                if (dataTable != null)
                {
                    foreach (DataRow item in dataTable.Rows)
                        lstTaxcode.Add(Checking.CheckNullString(item["MA_DV"]));
                }
            }
            return lstTaxcode;
        }

    }
}
