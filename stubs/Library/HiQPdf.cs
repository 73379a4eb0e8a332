// Stand-in for HiQPdf (an HTML-to-PDF renderer that no registry serves). It does not render HTML:
// ConvertHtmlToMemory writes a valid one-page PDF of the chosen page size that carries the HTML's text.
// The serial number is kept and never checked.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HiQPdf
{
    public enum ConversionTriggerMode
    {
        Auto
    }

    public enum PdfPageOrientation
    {
        Portrait,
        Landscape
    }

    public class PdfPageSize
    {
        public static readonly PdfPageSize A4 = new PdfPageSize(595, 842);
        public static readonly PdfPageSize A5 = new PdfPageSize(420, 595);

        public float Width { get; }
        public float Height { get; }

        public PdfPageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public class PdfMargins
    {
        public float All { get; }

        public PdfMargins(float all)
        {
            All = all;
        }
    }

    public class PdfDocumentControl
    {
        public PdfPageSize PageSize { get; set; } = PdfPageSize.A4;
        public PdfPageOrientation PageOrientation { get; set; }
        public PdfMargins Margins { get; set; } = new PdfMargins(0);
    }

    public class HtmlToPdf
    {
        public string SerialNumber { get; set; }
        public int BrowserWidth { get; set; }
        public ConversionTriggerMode TriggerMode { get; set; }
        public PdfDocumentControl Document { get; } = new PdfDocumentControl();

        /// <summary>
        /// The baseUrl argument, BrowserWidth and TriggerMode are ignored. HiQPdf, by contrast,
        /// uses the base URL to resolve relative links such as images and style sheets.
        /// </summary>
        public byte[] ConvertHtmlToMemory(string html, string baseUrl)
        {
            float width = Document.PageSize.Width, height = Document.PageSize.Height;
            if (Document.PageOrientation == PdfPageOrientation.Landscape)
            {
                width = Document.PageSize.Height;
                height = Document.PageSize.Width;
            }
            float margin = Document.Margins.All + 20;

            StringBuilder content = new StringBuilder("BT /F1 9 Tf 11 TL ");
            content.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} Td ", margin, height - margin);
            foreach (string line in TextLines(html))
            {
                content.Append('(').Append(Escape(line)).Append(") Tj T* ");
            }
            content.Append("ET");

            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>", width, height),
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            using (MemoryStream pdf = new MemoryStream())
            {
                List<long> offsets = new List<long>();
                Write(pdf, latin1, "%PDF-1.4\n");
                for (int i = 0; i < objects.Length; i++)
                {
                    offsets.Add(pdf.Position);
                    Write(pdf, latin1, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = pdf.Position;
                StringBuilder trailer = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    trailer.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
                }
                trailer.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Write(pdf, latin1, trailer.ToString());
                return pdf.ToArray();
            }
        }

        private static IEnumerable<string> TextLines(string html)
        {
            string text = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/tr|/h\d|/li)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
            foreach (string line in text.Split('\n'))
            {
                string trimmed = Regex.Replace(line, @"\s+", " ").Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }

        private static string Escape(string text)
        {
            // Helvetica carries Latin-1 only: Vietnamese letters lose their marks (đ becomes d)
            string plain = Regex.Replace(text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD), @"\p{Mn}", "").Normalize(NormalizationForm.FormC);
            StringBuilder sb = new StringBuilder();
            foreach (char c in plain)
            {
                if (c == '(' || c == ')' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else
                {
                    sb.Append(c < 256 ? c : '?');
                }
            }
            return sb.ToString();
        }

        private static void Write(Stream stream, Encoding encoding, string text)
        {
            byte[] bytes = encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
