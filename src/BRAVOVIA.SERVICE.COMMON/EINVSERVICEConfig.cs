/*
 * Loads the service settings from an XML file into plain objects: Configuration keeps the file
 * path, and ReadConfig lets XmlSerializer fill EINVSERVICEConfig, whose five properties each hold
 * one section. Element names must match property names exactly, case included. An element spelled
 * <configCanhBao> is skipped and leaves ConfigCanhBao null, while <ConfigCanhBao> fills it.
 */
using System.IO;
using System.Xml.Serialization;
using BRAVOVIA.SERVICE.COMMON.ConfigService;

namespace BRAVOVIA.SERVICE.COMMON
{
    /// <summary>
    /// Cấu hình dịch vụ, đọc từ config_einvoice_services.xml
    /// </summary>
    public class EINVSERVICEConfig
    {
        public ConfigServiceInfo configService { get; set; }
        public ConfigServiceEmail configServiceEmail { get; set; }
        public ConfigBienBan configBienBan { get; set; }
        public ConfigCanhBao ConfigCanhBao { get; set; }
        public ConfigToken ConfigToken { get; set; }
    }

    public class Configuration
    {
        private readonly string fileName;

        public Configuration(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Reads the file afresh on each call and returns a new object whose root element must be
        /// EINVSERVICEConfig. A missing file throws from StreamReader and malformed XML makes
        /// Deserialize throw InvalidOperationException; the using block closes the reader either
        /// way.
        /// </summary>
        public EINVSERVICEConfig ReadConfig()
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (EINVSERVICEConfig)new XmlSerializer(typeof(EINVSERVICEConfig)).Deserialize(reader);
            }
        }
    }
}

namespace BRAVOVIA.SERVICE.COMMON.ConfigService
{
    public class ConfigServiceInfo
    {
        public string ConnectionString { get; set; }
        public string ServiceName { get; set; }
        public bool IsSendByTNCNEmail { get; set; }
        /// <summary>
        /// Thời gian chờ giữa hai lần chạy (giây)
        /// </summary>
        public int TimeSleep { get; set; }
    }

    public class ConfigServiceEmail
    {
        /// <summary>
        /// Written in the XML as the member name, SMTP or ExchangeService; any other text makes
        /// deserialization fail.
        /// </summary>
        public enum ConnectMailType
        {
            SMTP,
            ExchangeService
        }

        public string TaxCode { get; set; }
        public string SqlQuery { get; set; }
        public bool IsConfigTaxcodeInDb { get; set; }
        public ConnectMailType MailType { get; set; }
        public string Version { get; set; }
        public bool IsSendChuyenDoi { get; set; }
        public bool IsSendPdf { get; set; }
        public bool NotSendAttackFile { get; set; }
        public bool IsUseQRCode { get; set; }
        public bool IsSendMailAsync { get; set; }
        public bool IsSmtpOnlyConfigWithRootTaxCode { get; set; }
    }

    public class ConfigBienBan
    {
        public string SQLQuery { get; set; }
        public bool isSendPdf { get; set; }
        public bool ischuyendoi { get; set; }
    }

    /// <summary>
    /// Holds no settings, so the serializer skips any child elements under it.
    /// </summary>
    public class ConfigCanhBao
    {
    }

    public class ConfigToken
    {
        public bool IsSendMail { get; set; }
        public string email { get; set; }
        public string ccEmail { get; set; }
        public string emailSubject { get; set; }
        public int beforeDate { get; set; }
        public int afterDate { get; set; }
    }
}
