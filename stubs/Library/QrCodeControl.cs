// Stand-in for QrCode.Net's QrCodeControl (Gma.QrCodeNet.Encoding, not served by any registry):
// a Windows Forms control that paints the QR code of its Text; the encoding is done by the QRCoder package.
using System.Drawing;
using System.Windows.Forms;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public class QrCodeControl : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(Text, QRCodeGenerator.ECCLevel.M))
            {
                int count = data.ModuleMatrix.Count;
                float module = (float)System.Math.Min(ClientSize.Width, ClientSize.Height) / count;
                for (int y = 0; y < count; y++)
                {
                    for (int x = 0; x < count; x++)
                    {
                        if (data.ModuleMatrix[y][x])
                        {
                            e.Graphics.FillRectangle(Brushes.Black, x * module, y * module, module, module);
                        }
                    }
                }
            }
        }
    }
}
