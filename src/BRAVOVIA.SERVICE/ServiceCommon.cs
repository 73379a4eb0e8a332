/*
 * Provides static helpers for the email service: logging through one shared Logger, a process-wide
 * cache of query results, and loaders for two kinds of settings. Service settings come from an XML
 * file next to the assembly. Each unit's SMTP settings come from the DCONFIG_EMAIL table. The two
 * email-config loaders build a SELECT with the unit code quote-escaped, run it through
 * FillDataSetHasTableCache, and copy columns of the first row into out parameters. They log and
 * return false when no row exists, when IS_SU_DUNG is not "1", or when the sender address is blank
 * or rejected by MailAddress. Exceptions inside the loaders are logged and turned into a false,
 * null or default return instead of propagating.
 */
using Microsoft.Identity.Client;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.SQL;


namespace BRAVOVIA.SERVICE
{
    public class ServiceCommon
    {
        /// <summary>
        /// Maps exact SQL text to the DataSet that query returned; it is created lazily under
        /// objLockQueryHashTable, and this class only ever adds entries to it, never removes them.
        /// </summary>
        public static Hashtable HashTableCache;
        /// <summary>
        /// Shared by every LogError and LogInfo overload, so all messages from this class go
        /// through this one EMAIL logger.
        /// </summary>
        private static Logger loggerEmail = new Logger(ServiceType.EMAIL, true);
        public static int countEmailNumber = 0;

        /// <summary>
        /// Guards both the lazy creation of HashTableCache and its check-then-add sequence;
        /// Hashtable allows only one writer at a time, so the Contains test and the Add must sit
        /// under the same lock.
        /// </summary>
        public static object objLockQueryHashTable = new object();
        protected IPublicClientApplication publicClientApplication;
        private string token = "";


        private static EINVSERVICEConfig eivConfig { get; set; }
        /// <summary>
        /// Lỗi
        /// </summary>
        public static void LogError(string content)
        {
            loggerEmail.WriteErrorLog(content);
        }
        /// <summary>
        /// Lỗi
        /// </summary>
        public static void LogError(string content, string title)
        {
            // The second argument is written first: the loaders' call LogError("LoadEmailConfig",
            // "B") logs "B ~ LoadEmailConfig".
            loggerEmail.WriteErrorLog(title + " ~ " + content);
        }

        /// <summary>
        /// Lỗi
        /// </summary>
        public static void LogError(Exception ex)
        {
            // Only the outer exception's message and stack trace are written, joined by " : ";
            // inner exceptions are not included.
            loggerEmail.WriteErrorLog(ex.Message + " : " + ex.StackTrace);
        }
        public static void LogError(string title, Exception ex)
        {
            loggerEmail.WriteErrorLog(title + " ~ " + ex.Message + " : " + ex.StackTrace);
        }


        /// <summary>
        /// Ghi thông tin
        /// </summary>
        public static void LogInfo(string content)
        {
            loggerEmail.WriteLog(content);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. a'b
        /// becomes a''b; null stays null, which string concatenation then treats as empty.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the result of sqlText from the cache when present, otherwise runs it on
        /// connection and stores it. The key is the exact text, so queries differing only in
        /// spacing or case are cached separately. The database call happens inside the lock, so
        /// concurrent callers wait for each other.
        /// </summary>
        public static DataSet FillDataSetHasTableCache(string sqlText, SqlConnection connection)
        {
            lock (objLockQueryHashTable)
            {
                //kiểm tra có tạo hashtable cache chưa
                if (HashTableCache == null)
                {
                    HashTableCache = new Hashtable();
                }

                //kiểm tra trong hash table đã có chưa
                if (HashTableCache.Contains(sqlText))
                {
                    // A hit returns a copy of both structure and data, so callers can change its
                    // tables and rows without altering the cached entry.
                    return ((DataSet)HashTableCache[sqlText]).Copy();
                }
                else
                {
                    //Nếu chưa có thì query và add vào hastable
                    DataSet dsSource = SqlHelper.ExecuteDataset(connection, CommandType.Text, sqlText);
                    // Add throws on a duplicate key, which the Contains check under the same lock
                    // rules out; if ExecuteDataset throws, nothing is stored and the exception
                    // reaches the caller.
                    HashTableCache.Add(sqlText, dsSource);
                    return dsSource;
                }
            }
        }

        /// <summary>
        /// Load file cấu hình dịch vụ gửi email
        /// </summary>
        public static EINVSERVICEConfig LoadApp()
        {
            try
            {
                String defaultAppDir = Assembly.GetExecutingAssembly().Location;
                // Cuts the path at its last separator, e.g. C:\svc\app.dll gives C:\svc, so the
                // XML is looked up beside the assembly rather than in the working directory.
                defaultAppDir = defaultAppDir.Substring(0, defaultAppDir.LastIndexOf(Path.DirectorySeparatorChar));
                LogInfo("defaultAppDir" + defaultAppDir);
                String configFileName = System.IO.Path.Combine(defaultAppDir, "config_einvoice_services.xml");

                Configuration config = new Configuration(configFileName);
                EINVSERVICEConfig configRead = config.ReadConfig();

                // If the config has a null configServiceEmail, these lines throw and the catch
                // below returns a default config.
                LogInfo("$$ TaxCode: " + configRead.configServiceEmail.TaxCode);
                LogInfo("$$ SQLQuery: " + configRead.configServiceEmail.SqlQuery);
                return configRead;
            }
            catch (Exception ex)
            {
                LogError(ex);
                // A missing or unreadable file gives a default-constructed config rather than an
                // exception, so callers must cope with its default values.
                return new EINVSERVICEConfig();
            }
        }

        /// <summary>
        /// Load thông tin cấu hình gửi email của đơn vị
        /// </summary>
        public static bool LoadEmailConfig(string ConnectionString, string TaxCode,

            out string eSMTP, out int ePort, out string eFromMail, out string eUser,
            out string ePassword, out bool eSSL, out string eTemplate, out string eTemplateFile,
            out string eTemplateSubject,
            bool isSendByTNCNEmail,
            out string contentTemplateTNCNHuy,
            out string contentTemplateSubjectTNCNHuy,
            out string contentTemplateFileTNCNHuy,
            out string bccEmail)
        {
            // Every out parameter is set first so each has a value on every return path; an early
            // false leaves these defaults (port 25, SSL on) or whatever was read before the
            // failing check.
            eSMTP = "";
            eFromMail = "";
            eUser = "";
            ePassword = "";
            eTemplate = "";
            eTemplateFile = "";
            eTemplateSubject = "";
            ePort = 25;
            eSSL = true;
            contentTemplateTNCNHuy = "";
            contentTemplateSubjectTNCNHuy = "";
            contentTemplateFileTNCNHuy = "";
            bccEmail = "";


            // tạo biến chạy câu lệnh
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    String sqlConfig = string.Empty;

                    // nếu là gửi email TNCN thì ưu tiên tìm bảng cấu hình TNCN trước
                    if (isSendByTNCNEmail)
                    {
                        // TNCN sending first looks for a row with EMAIL_TYPE = 1; the result is
                        // cached, so later calls for the same unit reuse it.
                        sqlConfig = "SELECT top 1 * FROM DCONFIG_EMAIL WHERE EMAIL_TYPE = 1 and MA_DV = '" + EscapeSql(TaxCode) + "'";
                        var configTNCN = ServiceCommon.FillDataSetHasTableCache(sqlConfig, connection).Tables[0];
                        // nếu không có bảng cấu hình TNCN thì lấy bảng cấu hình mặc định
                        if (configTNCN.Rows.Count == 0)
                        {
                            // With no TNCN row, the query switches to the default rows, those with
                            // EMAIL_TYPE null or 0.
                            sqlConfig = "SELECT top 1 * FROM DCONFIG_EMAIL WHERE (EMAIL_TYPE is null Or EMAIL_TYPE = 0 ) And MA_DV = '" + EscapeSql(TaxCode) + "'";
                        }
                    }
                    // KHÔNG phải gửi email TNCN thì lấy bảng cấu hình mặc định
                    else
                    {
                        sqlConfig = "SELECT top 1 * FROM DCONFIG_EMAIL WHERE (EMAIL_TYPE is null Or EMAIL_TYPE = 0 ) And MA_DV = '" + EscapeSql(TaxCode) + "'";
                    }



                    // When the TNCN query found a row, sqlConfig is unchanged here, so this call
                    // is a cache hit returning a copy of that same result.
                    var config = ServiceCommon.FillDataSetHasTableCache(sqlConfig, connection).Tables[0];

                    // Kiểm tra có tồn tại config hay ko
                    if (config.Rows.Count == 0)
                    {
                        LogError("LoadEmailConfig", "Không tồn tại cấu hình email tại mã đơn vị: " + TaxCode);
                        return false;
                    }

                    DataRow row = config.Rows[0];

                    //Kiểm tra  IS_SU_DUNG
                    bool IS_SU_DUNG = Checking.CheckNullString(row["IS_SU_DUNG"]).Equals("1");
                    // Only a value whose string form equals "1" enables the unit; "0" or any other
                    // text stops loading with false.
                    if (!IS_SU_DUNG)
                    {
                        LogError("LoadEmailConfig", "Hệ thống hiện đang cấu hình IS_SU_DUNG = 0");
                        return false;
                    }

                    // Optional columns are read only when present, since indexing a DataRow by a
                    // missing column throws; without EMAIL_SUBJECT the subject stays empty.
                    if (config.Columns.Contains("EMAIL_SUBJECT"))
                    {
                        eTemplateSubject = Checking.CheckNullString(row["EMAIL_SUBJECT"]);
                        //làm sạch mẫu email.
                        eTemplateSubject = eTemplateSubject.Trim();
                        // Carriage returns and line feeds are stripped after trimming, e.g.
                        // "Invoice\r\n123" becomes "Invoice123", because a mail subject must be a
                        // single line.
                        eTemplateSubject = eTemplateSubject.Replace(((char)13).ToString(), "");
                        eTemplateSubject = eTemplateSubject.Replace(((char)10).ToString(), "");
                    }

                    eSMTP = Checking.CheckNullString(row["SMTP"]);
                    // The stored port replaces the default 25 set above.
                    ePort = Checking.CheckNullInt(row["PORT"]);
                    eFromMail = Checking.CheckNullString(row["EMAIL"]);
                    eUser = Checking.CheckNullString(row["USER_NAME"]);
                    ePassword = Checking.CheckNullString(row["PASSWORD"]);
                    eSSL = Checking.CheckNullString(row["ENABLE_SSL"]).Equals("1");
                    eTemplate = Checking.CheckNullString(row["EMAIL_TEMPLATE_DATA"]);
                    eTemplateFile = Checking.CheckNullString(row["EMAIL_TEMPLATE_FILE"]);

                    // The TNCN cancellation templates and BCC address are read whenever their
                    // columns exist, whether or not this is a TNCN send.
                    if (config.Columns.Contains("TNCN_TEMPLATE_HUY"))
                    {
                        contentTemplateTNCNHuy = Checking.CheckNullString(row["TNCN_TEMPLATE_HUY"]);
                    }

                    if (config.Columns.Contains("TNCN_SUBJECT_HUY"))
                    {
                        contentTemplateSubjectTNCNHuy = Checking.CheckNullString(row["TNCN_SUBJECT_HUY"]);
                    }

                    if(config.Columns.Contains("TNCN_TEMPLATE_FILE"))
                    {
                        contentTemplateFileTNCNHuy = Checking.CheckNullString(row["TNCN_TEMPLATE_FILE"]);
                    }

                    if (config.Columns.Contains("BCC_EMAIL"))
                    {
                        bccEmail = Checking.CheckNullString(row["BCC_EMAIL"]);
                    }

                    // Trimming first means a sender made only of spaces counts as blank.
                    if (eFromMail.Trim().Length == 0)
                    {
                        LogError("LoadEmailConfig", "Email gửi không được để trống");
                        return false;
                    }


                    try
                    {
                        // Constructing MailAddress serves only as a format check; text like "abc"
                        // throws, and the catch turns that into false.
                        System.Net.Mail.MailAddress ma = new System.Net.Mail.MailAddress(eFromMail.Trim());
                    }
                    catch
                    {
                        LogError("LoadEmailConfig", "Email " + eFromMail.Trim() + " không hợp lệ");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Connection or query failures, such as a wrong connection string, are logged and
                // reported as false.
                LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Load thông tin cấu hình gửi email của đơn vị
        /// </summary>
        public static bool LoadEmailConfigBienBan(string ConnectionString, string MA_DV,
            out string eSMTP, out int ePort, out string eFromMail,
            out string eUser, out string ePassword, out bool eSSL, out string eTemplate,
            out string eTemplateFile, out string eTemplateSubject)
        {
            eSMTP = "";
            eFromMail = "";
            eUser = "";
            ePassword = "";
            eTemplate = "";
            eTemplateFile = "";
            eTemplateSubject = "";
            // Unlike LoadEmailConfig, the port default here is 0.
            ePort = 0;
            eSSL = true;

            // tạo biến chạy câu lệnh
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    // Selects every row for the unit regardless of EMAIL_TYPE and takes the first;
                    // without ORDER BY, which row comes first is up to the database.
                    var config = ServiceCommon.FillDataSetHasTableCache(@"SELECT * FROM DCONFIG_EMAIL WHERE MA_DV = '" + EscapeSql(MA_DV) + @"'", connection).Tables[0];

                    // Kiểm tra có tồn tại config hay ko
                    if (config.Rows.Count == 0)
                    {
                        LogError("LoadEmailConfig", "Không tồn tại cấu hình email tại mã đơn vị: " + MA_DV);
                        return false;
                    }

                    DataRow row = config.Rows[0];

                    //Kiểm tra  IS_SU_DUNG
                    bool IS_SU_DUNG = row["IS_SU_DUNG"].ToString().Equals("1");
                    // Uses ToString rather than CheckNullString; a DBNull value gives an empty
                    // string and so counts as disabled.
                    if (!IS_SU_DUNG)
                    {
                        LogError("LoadEmailConfig", "Hệ thống hiện đang cấu hình IS_SU_DUNG = 0");
                        return false;
                    }

                    if (config.Columns.Contains("SUBJECT_TEMPLATE_BIENBAN"))
                    {
                        eTemplateSubject = Checking.CheckNullString(row["SUBJECT_TEMPLATE_BIENBAN"]);
                    }
                    eTemplateSubject = Checking.CheckNullString(row["EMAIL_SUBJECT_BIENBAN"]);
                    eSMTP = row["SMTP"].ToString();
                    // int.Parse throws on an empty or non-numeric PORT, e.g. a NULL column, and
                    // the outer catch then returns false.
                    ePort = int.Parse(row["PORT"].ToString());
                    eFromMail = row["EMAIL"].ToString();
                    eUser = row["USER_NAME"].ToString();
                    ePassword = row["PASSWORD"].ToString();
                    eSSL = row["ENABLE_SSL"].ToString().Equals("1");
                    // These BIENBAN columns are read without a Columns.Contains check, so a table
                    // lacking them throws and the method returns false.
                    eTemplate = row["EMAIL_TEMPLATE_DATA_BIENBAN"].ToString();
                    eTemplateFile = row["EMAIL_TEMPLATE_FILE_BIENBAN"].ToString();

                    if (eFromMail.Trim().Length == 0)
                    {
                        LogError("LoadEmailConfig", "Email gửi không được để trống");
                        return false;
                    }


                    try
                    {
                        System.Net.Mail.MailAddress ma = new System.Net.Mail.MailAddress(eFromMail.Trim());
                    }
                    catch
                    {
                        LogError("LoadEmailConfig", "Email " + eFromMail.Trim() + " không hợp lệ");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// Reads config_email_Addresss.xml from the assembly's folder into a DataSet whose tables
        /// are inferred from the XML; any failure returns null, so callers must check for it.
        /// </summary>
        public static DataSet LoadEmailddress()
        {
            try
            {
                String defaultAppDir = Assembly.GetExecutingAssembly().Location;
                defaultAppDir = defaultAppDir.Substring(0, defaultAppDir.LastIndexOf(Path.DirectorySeparatorChar));
                String configFileName = System.IO.Path.Combine(defaultAppDir, "config_email_Addresss.xml");
                DataSet dataSet = new DataSet();
                dataSet.ReadXml(configFileName);
                return dataSet;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return null;
            }
        }
        /// <summary>
        /// gửi email thông báo nội dung
        /// </summary>
        public static bool SendEmail()
        {
            try
            {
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
