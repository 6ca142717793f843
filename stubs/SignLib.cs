// Stand-in: the parts of the SignLib PDF signing library (not served) that Program.cs and
// ExternalSignature.cs use. PDFsharp reads and writes the PDF and reserves the signature;
// BouncyCastle builds the detached CMS (adbe.pkcs7.detached), whose signature value comes from
// DigitalCertificate.UseExternalSignatureProvider, that is from the smart card.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace SignLib
{
    /// <summary>
    /// PdfSignature is the entry point: LoadPdfDocument opens the file for modification and fills
    /// DocumentProperties. ApplyDigitalSignature needs that document and
    /// DigitalCertificate.UseExternalSignatureProvider to be set already; when the box shows on all
    /// pages, it paints copies onto every page after the first, then lets PDFsharp save with
    /// CardSigner. While saving, PDFsharp hands CardSigner the byte-range stream, and the CMS
    /// generator takes its algorithm from AlgorithmDetails. The generator streams the signed
    /// attributes into CardCalculator, whose GetResult passes them with the hash OID to the
    /// provider. The order of HashAlgorithm indexes both OID tables.
    /// </summary>
    public enum HashAlgorithm
    {
        Sha1,
        Sha256,
        Sha384,
        Sha512
    }
}

namespace SignLib.Certificates
{
    /// <summary>Signs dataToSign, hashed with the algorithm whose OID is given, on the card.</summary>
    public interface IExternalSignature
    {
        byte[] ApplySignature(byte[] dataToSign, Oid oid);
    }

    public static class DigitalCertificate
    {
        public static IExternalSignature UseExternalSignatureProvider { get; set; }
    }
}

namespace SignLib.Pdf
{
    public enum SignatureImageType
    {
        ImageOnly,
        ImageThenText,
        TextThenImage
    }

    public enum TextDirection
    {
        TextLeftToRight,
        TextRightToLeft
    }

    public class DocumentProperties
    {
        private readonly PdfDocument _document;

        internal DocumentProperties(PdfDocument document)
        {
            _document = document;
        }

        public int NumberOfPages { get { return _document.PageCount; } }

        /// <summary>X is the width and Y the height of the page (1-based), in points.</summary>
        public PointF DocumentPageSize(int page)
        {
            PdfPage p = _document.Pages[page - 1];
            return new PointF((float)p.Width.Point, (float)p.Height.Point);
        }
    }

    public class PdfSignature : IAnnotationAppearanceHandler
    {
        // Hash OIDs and the matching RSA signature OIDs, in the order of SignLib.HashAlgorithm.
        private static readonly string[] HashOids = { "1.3.14.3.2.26", "2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.2.2", "2.16.840.1.101.3.4.2.3" };
        private static readonly string[] RsaOids = { "1.2.840.113549.1.1.5", "1.2.840.113549.1.1.11", "1.2.840.113549.1.1.12", "1.2.840.113549.1.1.13" };

        private readonly string _serialNumber;
        private PdfDocument _document;

        public PdfSignature(string serialNumber)
        {
            _serialNumber = serialNumber;
            TextDirection = TextDirection.TextLeftToRight;
            SignatureImageType = SignatureImageType.TextThenImage;
            SignaturePage = 1;
            SignatureText = "";
        }

        public HashAlgorithm HashAlgorithm { get; set; }
        public DocumentProperties DocumentProperties { get; private set; }
        public X509Certificate2 DigitalSignatureCertificate { get; set; }
        public bool SignatureAppearsOnAllPages { get; set; }
        public int SignaturePage { get; set; }
        /// <summary>The box in PDF points, origin at the bottom left of the page.</summary>
        public Rectangle SignatureAdvancedPosition { get; set; }
        public bool VisibleSignature { get; set; }
        public string SigningReason { get; set; }
        public string SigningLocation { get; set; }
        public byte[] SignatureImage { get; set; }
        public SignatureImageType SignatureImageType { get; set; }
        public string SignatureText { get; set; }
        public TextDirection TextDirection { get; set; }

        public void LoadPdfDocument(string path)
        {
            _document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            DocumentProperties = new DocumentProperties(_document);
        }

        /// <summary>Returns the whole signed PDF.</summary>
        public byte[] ApplyDigitalSignature()
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }
            Rectangle box = SignatureAdvancedPosition;
            XRect rect = VisibleSignature ? new XRect(box.X, box.Y, box.Width, box.Height) : new XRect();
            int pageIndex = SignatureAppearsOnAllPages ? 0 : SignaturePage - 1;
            if (VisibleSignature && SignatureAppearsOnAllPages)
            {
                // The signature's own widget is on the first page; the others show the same box
                // drawn into their content.
                for (int i = 1; i < _document.PageCount; i++)
                {
                    PdfPage page = _document.Pages[i];
                    using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                    {
                        gfx.TranslateTransform(rect.X, page.Height.Point - rect.Y - rect.Height);
                        DrawAppearance(gfx, rect);
                    }
                }
            }
            DigitalSignatureOptions options = new DigitalSignatureOptions
            {
                Reason = SigningReason ?? "",
                Location = SigningLocation ?? "",
                PageIndex = pageIndex,
                Rectangle = rect,
                AppearanceHandler = this
            };
            DigitalSignatureHandler.ForDocument(_document, new CardSigner(this), options);
            using (MemoryStream output = new MemoryStream())
            {
                _document.Save(output, false);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Draws the box into gfx, whose origin is the box's upper left corner. rect gives only the
        /// size.
        /// </summary>
        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            XRect all = new XRect(0, 0, rect.Width, rect.Height);
            XRect imageBox = all;
            XRect textBox = all;
            if (SignatureImage != null)
            {
                XRect left = new XRect(0, 0, rect.Width / 2, rect.Height);
                XRect right = new XRect(rect.Width / 2, 0, rect.Width / 2, rect.Height);
                if (SignatureImageType == SignatureImageType.ImageThenText)
                {
                    imageBox = left;
                    textBox = right;
                }
                else if (SignatureImageType == SignatureImageType.TextThenImage)
                {
                    textBox = left;
                    imageBox = right;
                }
                using (XImage image = XImage.FromStream(new MemoryStream(SignatureImage)))
                {
                    gfx.DrawImage(image, imageBox);
                }
                if (SignatureImageType == SignatureImageType.ImageOnly)
                {
                    return;
                }
            }
            XTextFormatter formatter = new XTextFormatter(gfx);
            formatter.Alignment = TextDirection == TextDirection.TextRightToLeft ? XParagraphAlignment.Right : XParagraphAlignment.Left;
            formatter.DrawString(SignatureText.Replace("\r\n", "\n"), new XFont("Arial", 7), XBrushes.Black, textBox, XStringFormats.TopLeft);
        }

        /// <summary>Hands PDFsharp the CMS over the byte ranges, signed through the provider.</summary>
        private class CardSigner : IDigitalSigner, ISignatureFactory
        {
            private readonly PdfSignature _owner;

            public CardSigner(PdfSignature owner)
            {
                _owner = owner;
            }

            public string CertificateName
            {
                get { return _owner.DigitalSignatureCertificate.GetNameInfo(X509NameType.SimpleName, false); }
            }

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(_owner.DigitalSignatureCertificate.RawData.Length + 4096);
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                MemoryStream content = new MemoryStream();
                byte[] buffer = new byte[81920];
                int read;
                stream.Position = 0;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    content.Write(buffer, 0, read);
                }
                Org.BouncyCastle.X509.X509Certificate certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(_owner.DigitalSignatureCertificate.RawData);
                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(this, certificate));
                generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new List<Org.BouncyCastle.X509.X509Certificate> { certificate })));
                CmsSignedData signed = generator.Generate(new CmsProcessableByteArray(content.ToArray()), false);
                return Task.FromResult(signed.GetEncoded("DER"));
            }

            public object AlgorithmDetails
            {
                get { return new AlgorithmIdentifier(new Org.BouncyCastle.Asn1.DerObjectIdentifier(RsaOids[(int)_owner.HashAlgorithm])); }
            }

            public IStreamCalculator CreateCalculator()
            {
                return new CardCalculator(new Oid(HashOids[(int)_owner.HashAlgorithm]));
            }
        }

        /// <summary>Collects the signed attributes and has the card sign them.</summary>
        private class CardCalculator : IStreamCalculator
        {
            private readonly MemoryStream _stream = new MemoryStream();
            private readonly Oid _hashOid;

            public CardCalculator(Oid hashOid)
            {
                _hashOid = hashOid;
            }

            public Stream Stream { get { return _stream; } }

            public object GetResult()
            {
                return new SimpleBlockResult(Certificates.DigitalCertificate.UseExternalSignatureProvider.ApplySignature(_stream.ToArray(), _hashOid));
            }
        }
    }
}
