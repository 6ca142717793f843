using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ZalmeTra.Tests
{
    /// <summary>The sign command, run as a caller runs it.</summary>
    public class SignTests
    {
        [Fact]
        public void SignsVisibleBoxWithTextAndImage()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);
            var r = Card.Run(card, Card.SignArgs(pdf, serial, image: WriteImage(), imageView: "1"));

            Assert.True(r.Item1 == 0, r.Item2);
            Assert.Contains("Successfully signed", r.Item2);
            var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(r.Item3, "cer.txt")));
            Assert.Equal("Test Signer", cert.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(Card.SignatureVerifies(pdf, cert));
            Assert.Equal(new[] { "50 682 250 742" }, Card.Rects(pdf));
        }

        static string WriteImage()
        {
            string path = Path.Combine(Card.NewDir(), "image.bmp");
            using (var bmp = new System.Drawing.Bitmap(40, 20))
            {
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            return path;
        }
    }
}
