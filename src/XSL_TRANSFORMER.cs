/*
 * Compiles an XSLT stylesheet given as text and applies it to an XML document given as text. It
 * reports success as a bool and passes the output or the error message back through out parameters
 * rather than throwing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public static class XSL_TRANSFORMER
    {
        /// <summary>
        /// Chuyển XML sang HTML theo mẫu XSLT: true kèm HTML, false kèm nội dung lỗi
        /// </summary>
        public static bool XmlToHTMLString(string inputXML, string xsltString, out string outputHTML, out string error)
        {
            // Both outs start empty, so on failure outputHTML stays empty and on success error
            // stays empty.
            outputHTML = "";
            error = "";
            try
            {
                XslCompiledTransform xslt = new XslCompiledTransform();
                using (XmlReader stylesheet = XmlReader.Create(new StringReader(xsltString)))
                {
                    xslt.Load(stylesheet);
                }
                using (StringWriter writer = new StringWriter())
                using (XmlReader input = XmlReader.Create(new StringReader(inputXML)))
                {
                    xslt.Transform(input, null, writer);
                    outputHTML = writer.ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Parse, compile and transform errors all end up here, and only the message text
                // is kept.
                error = ex.Message;
                return false;
            }
        }
    }
}
