/*
 * Sends one warning e-mail that sums up invoice transmissions that failed or were never sent, and
 * attaches per-invoice error details as a text file. SendEmail checks the send switch, collects
 * tax codes from the SDONVI table or from a delimited config string, and runs
 * SP_CanhBao_GuiDuLieu_Email for the report data. It then takes the SMTP settings of the first tax
 * code whose mail config loads. Recipients and subject come from the ConfigToken section. Any
 * exception is logged and swallowed, so a failed run sends nothing and raises nothing to the
 * caller.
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
using System.Text;
using System.Data;
using System.IO;


namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public class EMAIL_CANH_BAO_TRUYEN_NHAN
    {
        private BRAVOVIA.SERVICE.COMMON.EINVSERVICEConfig eivConfig { get; set; }
        private BRAVOVIA.SERVICE.COMMON.ConfigService.ConfigCanhBao config { get; set; }
        /// <summary>
        /// The constructor overwrites this default with the logger it is given.
        /// </summary>
        private Logger loggerEmail = new Logger(ServiceType.Email, true);
        public EMAIL_CANH_BAO_TRUYEN_NHAN(BRAVOVIA.SERVICE.COMMON.EINVSERVICEConfig eivConfig, Logger loggerEmail)
        {
            this.eivConfig = eivConfig;
            config = eivConfig.ConfigCanhBao;
            this.loggerEmail = loggerEmail;
        }
        public void SendEmail()
        {
            try
            {
                // The switch read here is ConfigToken.IsSendMail, the same one the
                // certificate-expiry warning reads, so turning it off stops both mails.
                if (!eivConfig.ConfigToken.IsSendMail)
                {
                    loggerEmail.WriteLog("Khong cau hinh gui canh bao truyen nhan >>>");
                    return;
                }

                loggerEmail.WriteLog("Send warning truyen nhan >>>");
                bool IsDataTaxcodeFromDatabase = eivConfig.configServiceEmail.IsConfigTaxcodeInDb;
                List<string> TaxcodeList = new List<string>();
                if (IsDataTaxcodeFromDatabase)
                {
                    TaxcodeList = GetTaxcodeFromDatabase(eivConfig.configService.ConnectionString);
                }
                else
                {
                    // Splits on comma or semicolon, trims each part and drops blanks, so "A; B,,C"
                    // becomes A, B, C.
                    TaxcodeList = eivConfig.configServiceEmail.TaxCode.Trim().Split(new char[] { ',', ';' }).Select(_ => _.Trim()).Where(x => !x.Equals("")).ToList();
                }
                int Port = 587;
                string Host = "";
                string FromEmail = "";
                string Password = "";
                bool EnableSsl = false;
                // ServicePointManager settings apply to the whole process, so they also govern
                // later outgoing connections. The callback accepts a server certificate only when
                // validation reported no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (SqlConnection sqlConn = new SqlConnection(eivConfig.configService.ConnectionString))
                {

                    DataSet dsWarnig = new DataSet();
                    {
                        using (SqlCommand objcmd = new SqlCommand("SP_CanhBao_GuiDuLieu_Email", sqlConn))
                        {

                            objcmd.CommandType = CommandType.StoredProcedure;
                            SqlDataAdapter dataAdap = new SqlDataAdapter();
                            dataAdap.SelectCommand = objcmd;
                            // Fill opens and closes the connection by itself. The first result set
                            // feeds the body and the second feeds the attachment. If the procedure
                            // returns fewer than two tables, the indexing below throws and the
                            // outer catch logs it.
                            dataAdap.Fill(dsWarnig);
                        }

                    }

                    // Stops at the first tax code whose mail settings load, and later codes are
                    // never tried. With an empty list the defaults above remain, so FromEmail is
                    // empty and the MailAddress constructor throws. The outer catch logs that and
                    // no mail goes out.
                    foreach (var MST in TaxcodeList)
                    {
                        if (ServiceCommon.LoadEmailConfig(eivConfig.configService.ConnectionString, MST, out Host, out Port, out FromEmail, out _, out Password, out EnableSsl,
                                                         out _,
                                                         out _,
                                                         out _, eivConfig.configService.IsSendByTNCNEmail,
                                                         out _,
                                                         out _,
                                                         out _,
                                                         out _))
                        {
                            break;
                        }

                    }

                    MailMessage mail = new MailMessage();
                    SmtpClient client = new SmtpClient();
                    string from = FromEmail, to = eivConfig.ConfigToken.email, ccEmail = eivConfig.ConfigToken.ccEmail, pwd = Password, host = Host;
                    char[] splitter = { ',', ';' };
                    mail.From = new MailAddress(from);

                    if (!string.IsNullOrEmpty(to))
                    {
                        List<string> mailTo = to.Trim().Split(splitter).Select(_ => _.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        foreach (var item in mailTo)
                            mail.To.Add(item);
                    }
                    if (!string.IsNullOrEmpty(ccEmail))
                    {
                        List<string> mailCC = ccEmail.Trim().Split(splitter).Select(_ => _.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        foreach (var item in mailCC)
                            mail.CC.Add(item);
                        // The fixed monitoring address is added only when a CC list is configured.
                        mail.CC.Add("monitor@mail.example");
                    }
                    mail.Subject = eivConfig.ConfigToken.emailSubject;
                    if (mail.Subject == "")
                        mail.Subject = "CẢNH BÁO TRUYỀN NHẬN DỮ LIỆU.";
                    // "/n" is a line-break marker, not an escape sequence. It is replaced with
                    // Environment.NewLine just before the body is assigned.
                    string body = "Dữ liệu truyền nhận lên CQT không đầy đủ. /n ";
                    for (int i = 0; i < dsWarnig.Tables[0].Rows.Count; i++)
                    {
                        // One line per row of the first table, giving the tax code, the error
                        // count and the unsent count.
                        body += $" Mst: {dsWarnig.Tables[0].Rows[i]["BEN_BAN_MA_DV"].ToString()} số hóa đơn lỗi: {dsWarnig.Tables[0].Rows[i]["SL_LOI"].ToString()} số hóa đơn chưa gửi: {dsWarnig.Tables[0].Rows[i]["SL_CHUA_GUI"].ToString()}" + "/n";
                    }
                    var detail = "";
                    for (int i = 0; i < dsWarnig.Tables[1].Rows.Count; i++)
                    {
                        string trangThai = Checking.CheckNullString(dsWarnig.Tables[1].Rows[i]["TRANG_THAI_TRUYEN_NHAN"]);
                        string thongBao = Checking.CheckNullString(dsWarnig.Tables[1].Rows[i]["THONG_BAO_TRUYEN_NHAN"]);
                        // The attachment text uses real CRLF breaks because it never goes through
                        // the marker replacement.
                        detail += $" ID: {dsWarnig.Tables[1].Rows[i]["DHOADONID"].ToString()} trạng thái lỗi: {trangThai} chi tiết lỗi: {thongBao}" + "\r\n";
                    }

                    // Attachment reads this stream when Send runs, so the stream has to stay open
                    // until then.
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(detail));
                    Attachment att = new Attachment(stream, "Detail.txt");
                    mail.Attachments.Add(att);
                    body = body.Replace("/n", Environment.NewLine);
                    mail.Body = body;
                    client.Port = Port;
                    client.Host = host;

                    // SSL follows the loaded config. The credentials are the sender address and
                    // its loaded password, not the account the process runs under.
                    if (EnableSsl) client.EnableSsl = true;
                    else client.EnableSsl = false;
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(from, pwd);
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    client.Send(mail);

                }
            }
            catch (Exception ex)
            {
                loggerEmail.WriteErrorLog(ex);
            }
        }
        /// <summary>
        /// Returns every MA_DV from SDONVI that is not null or blank. The SQL trims only for the
        /// blank test, so the returned values keep any surrounding spaces.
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
