/*
 * Defines email template settings as plain property holders with no behavior. One is whether to
 * attach a file, on by default. The other is an optional SplitDatetime block naming a date field
 * to split into day, month and year, with a marker for each part.
 */
using BRAVOVIA.SERVICE.COMMON;
using Ionic.Zlib;
using Ionic.Zip;
using System.Security.Cryptography;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using HiQPdf;
using System.Drawing.Imaging;
using Org.BouncyCastle.Pkcs;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

using Newtonsoft.Json.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace MultipleInstanceService
{
    public class TemplateEmailConfig1
    {
        /// <summary>
        /// Has no initializer, so it stays null unless set.
        /// </summary>
        public SplitDatetime SplitDatetime { get; set; }
        public bool IsAttachFile { get; set; } = true;
    }
    public class SplitDatetime
    {
        /// <summary>
        /// Splitting is off and every string is empty by default.
        /// </summary>
        public bool SplitDateToDayMonthYear { get; set; } = false;
        public string DataField { get; set; } = "";
        public string MarkDay { get; set; } = "";
        public string MarkMonth { get; set; } = "";
        public string MarkYear { get; set; } = "";
    }
}
