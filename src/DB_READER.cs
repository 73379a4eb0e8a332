/*
 * Turns stored e-invoice content into attachments on a caller-supplied MailMessage. Each public
 * method gets the invoice XML (gzip bytes or, in V1, optionally a plain string) and an optional
 * listing XML, normalizes them with a fresh XML declaration and a stylesheet instruction, and
 * transforms them to HTML with an XSLT passed in as text. HDDTConvertHTML renders each HTML result
 * to PDF, and the method can also add a zip holding the XML and the XSLT. A QR image can be
 * embedded in the template as a base64 data URI before it is compiled. No state is shared between
 * calls: everything flows through parameters, and the ref arguments receive the attachments and
 * the raw invoice XML.
 */
using BRAVOVIA.SERVICE.COMMON;
using Gma.QrCodeNet.Encoding;
using HiQPdf;
using Ionic.Zip;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    /// <summary>
    /// Static holder with no fields, so concurrent calls share nothing except the MailMessage each
    /// caller passes in.
    /// </summary>
    public static class DB_READER
    {
        #region create file HDDT
        /// <summary>
        /// Gzip-decompresses the bytes and decodes them as UTF-8. A null input gives an empty
        /// string, which the callers then treat as missing content. Any failure is rethrown as a
        /// plain Exception that carries only the original message after the prefix.
        /// </summary>
        private static string Unzip(byte[] content)
        {
            try
            {
                if (content == null)
                {
                    return string.Empty;
                }
                using (MemoryStream msNeededDecompress = new MemoryStream(content))
                {
                    using (GZipStream gzip = new GZipStream(msNeededDecompress, CompressionMode.Decompress))
                    {
                        // Reads in 4096-byte chunks until Read returns 0 at end of stream; for
                        // example, reads could return 4096, 4096, 1808, then 0.
                        const int Size = 4096;
                        byte[] buffer = new byte[Size];
                        using (MemoryStream memory = new MemoryStream())
                        {
                            int count = 0;
                            do
                            {
                                count = gzip.Read(buffer, 0, Size);
                                if (count > 0)
                                {
                                    memory.Write(buffer, 0, count);
                                }
                            }
                            while (count > 0);
                            // Decoding once after the loop, not per chunk, keeps multi-byte UTF-8
                            // characters that straddle a chunk boundary intact.
                            return Encoding.UTF8.GetString(memory.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi Unzip dữ liệu, " + ex.Message);
            }
        }
        /// <summary>
        /// Draws the text as a QR code on a 105 by 105 control, captures it into a bitmap, and
        /// returns the PNG bytes as bare base64. Callers add the data URI prefix themselves.
        /// </summary>
        private static string GetStringBase64QRCodeOLD(string strQRCode)
        {
            QrCodeControl qRCode = new QrCodeControl();
            qRCode.AutoSize = true;
            qRCode.Size = new Size(105, 105);
            qRCode.Text = strQRCode;

            //create a bitmap image
            Bitmap bitmap = new Bitmap(qRCode.Size.Width, qRCode.Size.Height);
            // The bitmap is created from the control's Size after AutoSize has been set, and the
            // control is drawn at the origin.
            qRCode.DrawToBitmap(bitmap, new Rectangle(new Point(0, 0), bitmap.Size));

            //create the byte array
            MemoryStream memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, ImageFormat.Png);
            // ToArray copies the whole buffer whatever the stream position, so no rewind is needed
            // after Save.
            byte[] imageByte = memoryStream.ToArray();
            bitmap.Dispose();
            qRCode.Dispose();

            //convert byte array into base64 encoded string
            string base64String = Convert.ToBase64String(imageByte);
            memoryStream.Close();
            return base64String;
        }

        /// <summary>
        /// Renders HTML to PDF bytes in memory. PageSize 5 selects A5 and any other value selects
        /// A4. IsInNgang only matters for A5: 0 gives portrait at a 600 px browser width, and any
        /// other value gives landscape at 900 px. A4 always uses 800 px and the default
        /// orientation.
        /// </summary>
        private static byte[] HDDTConvertHTML(string stringHTML, int IS_GOC = 0, int PageSize = 4, int IS_IN_NGANG = 0, int iNumBerInv = 1)
        {
            try
            {
                HtmlToPdf htmlToPdfConverter = new HtmlToPdf();
                htmlToPdfConverter.SerialNumber = "YOUR-HIQPDF-SERIAL-NUMBER";
                if (PageSize == 5)//A5
                {
                    htmlToPdfConverter.Document.PageSize = PdfPageSize.A5;
                    if (IS_IN_NGANG == 0)//SE dùng cho hóa đơn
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
                else//mặc định A4
                {
                    htmlToPdfConverter.Document.PageSize = PdfPageSize.A4;
                    htmlToPdfConverter.BrowserWidth = 800;
                }

                //document margins in points
                htmlToPdfConverter.Document.Margins = new PdfMargins(5);
                htmlToPdfConverter.TriggerMode = ConversionTriggerMode.Auto;
                // The base URL is empty, so anything the HTML needs, such as the QR image, has to
                // be inline.
                return htmlToPdfConverter.ConvertHtmlToMemory(stringHTML, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Handles the compressed-input variant. It unzips the invoice, the listing and the TXN
        /// content, then optionally renders the TXN document to its own PDF with its own template.
        /// Next it normalizes the invoice and the listing, marks the invoice cancelled if asked,
        /// injects the QR image and transforms. PDFs are added only when addPDF is set, and the zip
        /// only when isSendAttackFile is set and the invoice is not cancelled.
        /// </summary>
        public static bool CreatFileHDDT_V2(bool IsUseQRCode, string HD_MaQRCode, string HD_SoHoaDon, string HD_MauSo, string HD_KyHieu, DateTime HD_NgayHoaDon,
            byte[] HDF_NOIDUNG, byte[] HDF_NOIDUNGBANGKE, int IsA5, int IsInNgang, string PHKTTemp_FILE_REPORT_XML, double dhoadonid, bool isChuyenDoi, bool addPDF, ref MailMessage mail, ref string xmlHoaDon,
              bool IsInvCancel,
              byte[] HDF_NOIDUNG_TXN, string FILE_TEMPLATE_TXN,bool isSendAttackFile)
        {
            try
            {

                string strHoaDonXmlStr = "";
                string strHoaDonXmlStrTXN = "";
                string strXslTXN = "";
                string strBangKe = "";
                string strXML = "";

                if (HDF_NOIDUNG != null)
                    strHoaDonXmlStr = Unzip(HDF_NOIDUNG);
                if (HDF_NOIDUNGBANGKE != null)
                    strBangKe = Unzip(HDF_NOIDUNGBANGKE);

                // Checked before anything is attached, so a missing or empty invoice aborts the
                // call without adding attachments to mail.
                if (string.IsNullOrEmpty(strHoaDonXmlStr))
                    throw new Exception("Hóa đơn chưa ký số DHOADONID =" + dhoadonid.ToString());

                if (HDF_NOIDUNG_TXN != null)
                    strHoaDonXmlStrTXN = Unzip(HDF_NOIDUNG_TXN);
                // The TXN document is rendered only when it is present and the invoice is not
                // cancelled. Because it passes PageSize 4, its PDF is always A4 and IsInNgang has
                // no effect on it.
                if (!string.IsNullOrEmpty(strHoaDonXmlStrTXN) && IsInvCancel == false)
                {
                    // A declaration and stylesheet instruction are prepended only when no
                    // declaration is found; an existing one is kept as it is.
                    if (strHoaDonXmlStrTXN.IndexOf("<?xml version=") < 0)
                        strHoaDonXmlStrTXN = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_thu.xslt' ?>" + strHoaDonXmlStrTXN;
                    // A blank or whitespace-only TXN template aborts the whole call, even though
                    // the main invoice could still be rendered.
                    if (FILE_TEMPLATE_TXN.Trim().Equals(""))
                        throw new Exception("Không có DPHATHANH_KHOITAO_TEMPLATE tại DHOADONID=" + dhoadonid.ToString());
                    else
                        strXslTXN = FILE_TEMPLATE_TXN;
                    XmlReader readertxn = System.Xml.XmlReader.Create(new System.IO.StringReader(strXslTXN));
                    XslCompiledTransform xslttxn = new XslCompiledTransform();
                    xslttxn.Load(readertxn);
                    using (StringWriter writer = new StringWriter())
                    {
                        XmlDocument Docxmlnode = new XmlDocument();
                        Docxmlnode.LoadXml(strHoaDonXmlStrTXN);
                        xslttxn.Transform(Docxmlnode, null, writer);
                        string strHTML = writer.ToString();
                        DateTime datetime = HD_NgayHoaDon;
                        // The file name is "Thu", the invoice number, the series with slashes
                        // removed (for example "AB/CD" becomes "ABCD") and the ddMMyyyy date.
                        // Invariant culture keeps the date digits independent of the server
                        // locale.
                        Attachment attachment = new Attachment(new MemoryStream(HDDTConvertHTML(strHTML, 0, 4, IsInNgang, 1)), "Thu" + HD_SoHoaDon + "_" + HD_KyHieu.Replace("/", "") + "_" + datetime.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + ".pdf");
                        mail.Attachments.Add(attachment);
                    }
                }
                // The ref output receives the decompressed text before any stripping, prefixing or
                // cancel marker is applied.
                xmlHoaDon = strHoaDonXmlStr;
                // Drops everything up to and including the first "?>" if it starts within the
                // first 100 characters at a position above 0. For a payload starting with <?xml
                // version="1.0"?><HDon>, "?>" is at 19, and Substring(21) begins at <HDon>.
                int bomHD = strHoaDonXmlStr.IndexOf("?>");
                if (bomHD > 0 && bomHD < 100)
                    strHoaDonXmlStr = strHoaDonXmlStr.Substring(bomHD + 2);
                // After stripping, no declaration remains, so a new one is added with a stylesheet
                // link to mau_hoadon.xslt, the same name the XSLT gets inside the zip.
                if (strHoaDonXmlStr.IndexOf("<?xml version=") < 0)
                    strHoaDonXmlStr = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strHoaDonXmlStr;

                if (!string.IsNullOrEmpty(strBangKe))
                {
                    // Unlike the invoice, the listing accepts "?>" at position 0 as well. Either
                    // way, the listing ends up with exactly one new declaration and stylesheet
                    // instruction in front.
                    int bomBK = strBangKe.IndexOf("?>");
                    if (bomBK >= 0 && bomBK < 100)
                        strBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strBangKe.Substring(bomBK + 2);
                    else
                        strBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strBangKe;
                    // The same compiled template later transforms both invoice and listing, and
                    // this inserted printType element is what distinguishes the listing. Nothing
                    // is inserted if the exact <inv:viewData> tag is absent.
                    strBangKe = strBangKe.Replace("<inv:viewData>", "<inv:viewData><inv:printType>BK</inv:printType>");
                }
                // Injects a cancelled marker before a closing tag, chosen by the document's shape.
                // Replace affects every occurrence, and if the expected closing tag is absent the
                // text is left unchanged, with no error.
                if (IsInvCancel)
                {
                    string SOP_NODE = string.Empty;
                    if (strHoaDonXmlStr.Contains("data123") || strHoaDonXmlStr.Contains("data123MTT"))
                    {
                        if (strHoaDonXmlStr.Contains("</CTu>"))
                        {
                            SOP_NODE = "<TSDNode><TTInHoaDon><HDDaHuy>true</HDDaHuy><TTDC>Hóa đơn bị xóa bỏ</TTDC></TTInHoaDon></TSDNode></CTu>";
                            strHoaDonXmlStr = strHoaDonXmlStr.Replace("</CTu>", SOP_NODE);
                        }
                        else
                        {
                            SOP_NODE = "<TSDNode><TTInHoaDon><HDDaHuy>true</HDDaHuy><TTDC>Hóa đơn bị xóa bỏ</TTDC></TTInHoaDon></TSDNode></HDon>";
                            strHoaDonXmlStr = strHoaDonXmlStr.Replace("</HDon>", SOP_NODE);
                        }
                    }
                    else
                    {
                        strHoaDonXmlStr = strHoaDonXmlStr.Replace("</inv:invoice>", "<inv:StatusDelete>Hóa đơn bị xóa bỏ</inv:StatusDelete></inv:invoice>");
                    }
                }
                // Only IsA5 == 1 selects A5; every other value stays A4.
                int pagesize = 4;//A4
                if (IsA5 == 1)//a5
                    pagesize = 5;

                // The report template is mandatory, and a blank one aborts with the same message
                // as a missing TXN template.
                if (!PHKTTemp_FILE_REPORT_XML.Trim().Equals(""))
                    strXML = PHKTTemp_FILE_REPORT_XML;
                else
                    throw new Exception("Không có DPHATHANH_KHOITAO_TEMPLATE tại DHOADONID=" + dhoadonid.ToString());

                //QR code
                if (IsUseQRCode)
                {
                    string strBase64Image = "";
                    string strQRCode = HD_MaQRCode;
                    try
                    {
                        // An empty QR string leaves strBase64Image empty, so the placeholder below
                        // is replaced with an empty string.
                        if (strQRCode.Length > 0)
                        {
                            strBase64Image = GetStringBase64QRCodeOLD(strQRCode);
                            strBase64Image = String.Format("data:image/png;base64,{0}", strBase64Image);
                        }

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    // Replaces every occurrence of the placeholder in the template text before
                    // compilation. As a result, the compiled XSLT and the copy zipped later both
                    // carry the image inline.
                    strXML = strXML.Replace("picBarCode.png", strBase64Image);
                }
                // The template is compiled once here and reused for both the invoice and the
                // listing transforms.
                XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(strXML));
                XslCompiledTransform xslt = new XslCompiledTransform();
                xslt.Load(reader);
                using (StringWriter writer = new StringWriter())
                {
                    XmlDocument Docxmlnode = new XmlDocument();
                    Docxmlnode.LoadXml(strHoaDonXmlStr);
                    xslt.Transform(Docxmlnode, null, writer);
                    string strHTML = writer.ToString();
                    DateTime datetime = HD_NgayHoaDon;
                    // This flag gates only the PDFs; the zip below is decided separately.
                    if (addPDF)
                    {
                        // Create attachment
                        Attachment attachment = new Attachment(new MemoryStream(HDDTConvertHTML(strHTML, 0, pagesize, IsInNgang, 1)), HD_SoHoaDon + "_" + HD_KyHieu.Replace("/", "") + "_" + datetime.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + ".pdf");

                        // Add the file attachment to this email message.
                        mail.Attachments.Add(attachment);
                        if (!string.IsNullOrEmpty(strBangKe))
                        {
                            using (StringWriter writer1 = new StringWriter())
                            {
                                XmlDocument docXmlBK = new XmlDocument();
                                docXmlBK.LoadXml(strBangKe);
                                xslt.Transform(docXmlBK, null, writer1);
                                strHTML = writer1.ToString();
                                // Create attachment
                                Attachment attachment2 = new Attachment(new MemoryStream(HDDTConvertHTML(strHTML, 0, pagesize, IsInNgang, 1)), "BangKe.pdf");
                                mail.Attachments.Add(attachment2);
                            }
                        }
                    }

                    // The zip holds the normalized invoice text (with the added declaration), the
                    // listing if present, and the XSLT text with the QR image already embedded.
                    if (isSendAttackFile && !IsInvCancel)
                    {
                        using (ZipFile zip = new ZipFile())
                        {
                            MemoryStream memInv = new MemoryStream(Encoding.UTF8.GetBytes(strHoaDonXmlStr));
                            // An empty directory argument places each entry at the zip root.
                            zip.AddEntry(HD_SoHoaDon + ".xml", "", memInv);
                            if (!string.IsNullOrEmpty(strBangKe))
                            {
                                MemoryStream memBK = new MemoryStream(Encoding.UTF8.GetBytes(strBangKe));
                                zip.AddEntry("BangKe.xml", "", memBK);
                            }
                            MemoryStream memXslt = new MemoryStream(Encoding.UTF8.GetBytes(strXML));
                            zip.AddEntry("mau_hoadon.xslt", "", memXslt);

                            MemoryStream mem = new MemoryStream();
                            // Save leaves the stream positioned at its end, so the Seek back to 0
                            // is needed for the attachment to read the full archive. The stream
                            // stays open because the attachment reads it later.
                            zip.Save(mem);
                            mem.Seek(0, SeekOrigin.Begin);
                            mem.Flush();
                            string _fileName = HD_SoHoaDon + "_" + HD_KyHieu.Replace("/", "") + "_" + datetime.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + ".zip";
                            var Attachment = new System.Net.Mail.Attachment(mem, _fileName);
                            mail.Attachments.Add(Attachment);
                        }
                    }
                }
                // Success returns true, and every failure surfaces as an exception, so callers
                // never see false.
                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Handles the variant where content arrives either as gzip bytes or as plain strings. It
        /// normalizes the content like V2 but can also add a printFlag block, and it renders the
        /// invoice and listing PDFs and the zip unconditionally, even when addPDF is false or the
        /// invoice is cancelled. The cancel marker is applied only in the inv:invoice form.
        /// </summary>
        public static bool CreatFileHDDT_V1(bool IsUseQRCode, double dhoadonid, bool isChuyenDoi, bool addPDF, ref MailMessage mail, ref string xmlHoaDon, int IsA5, int IsInNgang, string PHKTTemp_FILE_REPORT_XML, bool? IsZIP, string HDF_NOIDUNG, string HDF_NOIDUNGBANGKE, byte[] HDF_NOIDUNG_ZIP, byte[] HDF_NOIDUNGBANGKE_ZIP, string HDF_MA_QR_CODE, DateTime HD_NgayHoaDon, string HD_SoHoaDon, string HD_MauSo, string HD_KyHieu, bool IsInvCancel)
        {
            try
            {

                string strHoaDonXmlStr = "";
                string strBangKe = "";

                // IsZIP is nullable, so only true selects decompression; both null and false use
                // the plain string parameters.
                if (IsZIP == true)
                {
                    strHoaDonXmlStr = Unzip(HDF_NOIDUNG_ZIP);
                    // A null listing byte array comes back from Unzip as an empty string, which
                    // skips all listing handling below.
                    strBangKe = Unzip(HDF_NOIDUNGBANGKE_ZIP);
                }
                else
                {
                    strHoaDonXmlStr = Checking.CheckNullString(HDF_NOIDUNG);
                    strBangKe = Checking.CheckNullString(HDF_NOIDUNGBANGKE);
                }
                string strXML = "";
                if (string.IsNullOrEmpty(strHoaDonXmlStr))
                {
                    throw new Exception("Hóa đơn chưa ký số DHOADONID =" + dhoadonid.ToString());
                }
                xmlHoaDon = strHoaDonXmlStr;
                // The same stripping rule as V2 applies: "?>" must fall at a position above 0 and
                // below 100.
                int bomHD = strHoaDonXmlStr.IndexOf("?>");
                if (bomHD > 0 && bomHD < 100)
                {
                    strHoaDonXmlStr = strHoaDonXmlStr.Substring(bomHD + 2);
                }
                if (strHoaDonXmlStr.IndexOf("<?xml version=") < 0)
                {
                    strHoaDonXmlStr = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strHoaDonXmlStr;
                }
                if (!string.IsNullOrEmpty(strBangKe))
                {
                    int bomBK = strBangKe.IndexOf("?>");
                    if (bomBK >= 0 && bomBK < 100)
                        strBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strBangKe.Substring(bomBK + 2);
                    else
                        strBangKe = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><?xml-stylesheet type='text/xsl' href='mau_hoadon.xslt' ?>" + strBangKe;
                    strBangKe = strBangKe.Replace("<inv:viewData>", "<inv:viewData><inv:printType>BK</inv:printType>");

                }
                // Both this insertion and the cancel marker go before </inv:invoice>. With both
                // flags set, the printFlag viewData block therefore comes before StatusDelete,
                // because this replacement runs first.
                if (isChuyenDoi)
                {
                    strHoaDonXmlStr = strHoaDonXmlStr.Replace("</inv:invoice>", "<inv:viewData><inv:printFlag>true</inv:printFlag></inv:viewData> </inv:invoice>");
                }
                if (IsInvCancel)
                {
                    strHoaDonXmlStr = strHoaDonXmlStr.Replace("</inv:invoice>", "<inv:StatusDelete>Hóa đơn bị xóa bỏ</inv:StatusDelete></inv:invoice>");
                }
                int pagesize = 4;//A4
                if (IsA5 == 1)//a5
                    pagesize = 5;
                if (!PHKTTemp_FILE_REPORT_XML.Trim().Equals(""))
                    strXML = PHKTTemp_FILE_REPORT_XML;
                else
                    throw new Exception("Không có DPHATHANH_KHOITAO_TEMPLATE tại DHOADONID=" + dhoadonid.ToString());

                //QR code
                if (IsUseQRCode)
                {
                    string strBase64Image = "";
                    string strQRCode = HDF_MA_QR_CODE;
                    try
                    {
                        if (strQRCode.Length > 0)
                        {
                            strBase64Image = GetStringBase64QRCodeOLD(strQRCode);
                            strBase64Image = String.Format("data:image/png;base64,{0}", strBase64Image);
                        }

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    strXML = strXML.Replace("picBarCode.png", strBase64Image);
                }
                // The template is compiled once and reused for the invoice and the listing.
                XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(strXML));
                XslCompiledTransform xslt = new XslCompiledTransform();
                xslt.Load(reader);
                using (StringWriter writer = new StringWriter())
                {
                    // Logs the page size and orientation flag before rendering, so the log records
                    // which values produced the PDFs.
                    ServiceCommon.LogInfo(string.Format("PageSize:{0} IsInNgang={1}", pagesize, IsInNgang));
                    XmlDocument Docxmlnode = new XmlDocument();
                    Docxmlnode.LoadXml(strHoaDonXmlStr);
                    xslt.Transform(Docxmlnode, null, writer);
                    string strHTML = writer.ToString();
                    // Create attachment
                    Attachment attachment = new Attachment(new MemoryStream(HDDTConvertHTML(strHTML, 0, pagesize, IsInNgang, 1)), HD_SoHoaDon + "_" + HD_KyHieu.Replace("/", "") + "_" + HD_NgayHoaDon.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + ".pdf");

                    // Add the file attachment to this email message.
                    mail.Attachments.Add(attachment);
                    if (!string.IsNullOrEmpty(strBangKe))
                    {
                        using (StringWriter writer1 = new StringWriter())
                        {
                            XmlDocument docXmlBK = new XmlDocument();
                            docXmlBK.LoadXml(strBangKe);
                            xslt.Transform(docXmlBK, null, writer1);
                            strHTML = writer1.ToString();
                            // Create attachment
                            Attachment attachment2 = new Attachment(new MemoryStream(HDDTConvertHTML(strHTML, 0, pagesize, IsInNgang, 1)), "BangKe.pdf");

                            // Add the file attachment to this email message.
                            mail.Attachments.Add(attachment2);
                        }
                    }
                    // The zip is built regardless of addPDF and IsInvCancel, with the same entries
                    // as in V2. Its name has the same stem as the invoice PDF but ends in .zip.
                    try
                    {
                        using (ZipFile zip = new ZipFile())
                        {
                            MemoryStream memInv = new MemoryStream(Encoding.UTF8.GetBytes(strHoaDonXmlStr));
                            zip.AddEntry(HD_SoHoaDon + ".xml", "", memInv);
                            if (!string.IsNullOrEmpty(strBangKe))
                            {
                                MemoryStream memBK = new MemoryStream(Encoding.UTF8.GetBytes(strBangKe));
                                zip.AddEntry("BangKe.xml", "", memBK);
                            }
                            MemoryStream memXslt = new MemoryStream(Encoding.UTF8.GetBytes(strXML));
                            zip.AddEntry("mau_hoadon.xslt", "", memXslt);

                            MemoryStream mem = new MemoryStream();
                            zip.Save(mem);
                            // Rewinds after Save so the attachment reads the archive from its
                            // first byte.
                            mem.Seek(0, SeekOrigin.Begin);
                            mem.Flush();

                            var Attachment = new System.Net.Mail.Attachment(mem, HD_SoHoaDon + "_" + HD_KyHieu.Replace("/", "") + "_" + HD_NgayHoaDon.ToString("ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture) + ".zip");
                            mail.Attachments.Add(Attachment);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

    }
}
