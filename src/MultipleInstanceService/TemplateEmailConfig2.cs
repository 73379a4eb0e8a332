/*
 * Holds one template setting, whether a file is attached to the email, defaulting to true; it
 * matches TemplateEmailConfig1's flag without the date-splitting options.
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
    public class TemplateEmailConfig2
    {
        public bool IsAttachFile { get; set; } = true;

    }
}
