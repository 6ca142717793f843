/*
 * Signs a PDF in place with a certificate read from a smart card through a PKCS#11 library, driven
 * by command-line arguments or, with none, by a card-picker window. Main logs the arguments, Sign
 * copies them into static fields, and SignDirect reads those fields to place and style the
 * signature. SignDirect then loads the card certificate through GetCardCertificate and writes the
 * signed bytes back over the input file. GetCardCertificate shares the exSignature instance and
 * the cer.txt cache with SignDirect, so Sign must run first. Exit code 0 means signed and -1 means
 * any failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ZalmeTra
{
    internal class Program
    {
        /// <summary>
        /// The fields from here through nTimeout hold defaults only; Sign overwrites every one of
        /// them from args before SignDirect reads them.
        /// </summary>
        static string sPath = "";
        static string sSN = "";
        static string sPIN = "";
        static bool bVisible = false;
        static int nLeft = 0;
        static int nTop = 0;
        static int nWidth = 50;
        static int nHeight = 50;
        static bool bRelative = false;
        static bool bRightToLeft = false;
        static int nPage = 1;
        static String sReason = "";
        static String sLocation = "";
        static String sInfo = "";
        static String sBy = "";
        static bool bDate = false;
        static string sImagePath = "";
        static int nImageView = 0;
        static int nTimeout = 30000;
        static string serialNumber = "YOUR-SIGNLIB-SERIAL-NUMBER";
        static ExternalSignature exSignature = null;
        /// <summary>
        /// Cache file for the card certificate's raw DER bytes, kept beside the executable; despite
        /// the .txt name it holds binary data.
        /// </summary>
        static string sCerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\cer.txt";

        /// <summary>
        /// Static and null at start, so it lasts only for the process, and the first
        /// GetCardCertificate call in a process always reads the card.
        /// </summary>
        static string sLastSerialNumber;

        private static void Main(string[] args)
        {
            // With no arguments the program runs as the card picker, whose OK button prints the
            // chosen card's tag to standard output.
            if (args.Length == 0)
            {
                Application.Run(new frmAddCard(args));
            }
            else
            {
                try
                {
                    String msg = "";

                    // Index 2 is the PIN that Sign reads, so it is left out of the logged line;
                    // every other argument is logged followed by a comma.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (i != 2)
                        {
                            msg += args[i] + ",";
                        }
                    }
                    Log.Write2Log(msg);
                    int nRes = Sign(args);
                    if (nRes == 0)
                    {
                        Log.Write2Log("Successfully signed");
                        System.Console.WriteLine("Successfully signed");
                    }
                    else
                    {
                        Log.Write2Log("Failed to sign");
                        System.Console.WriteLine("Failed to sign");
                    }
                    // The exit code carries Sign's result, 0 for signed and -1 otherwise, for a
                    // calling process to test.
                    Environment.Exit(nRes);
                }
                catch (Exception e)
                {
                    // Exceptions from anywhere in signing end here with exit code -1. These
                    // include a wrong PIN, too few arguments and unparsable numbers.
                    Log.Write2Log("Sign Failed with error : " + e.Message);
                    System.Console.WriteLine("Sign Failed with error : " + e.Message);
                    Environment.Exit(-1);
                }
            }
        }

        /// <summary>
        /// A non-certificate argument writes nothing.
        /// </summary>
        public static void WriteToBinaryFile<T>(T objectToWrite, bool append = false)
        {
            var certificate = objectToWrite as X509Certificate;
            if (certificate == null) return;

            // With append false this uses FileMode.Create, which replaces any certificate cached
            // earlier.
            using (Stream stream = File.Open(sCerPath, append ? FileMode.Append : FileMode.Create))
            {
                byte[] rawData = certificate.GetRawCertData();
                stream.Write(rawData, 0, rawData.Length);
            }
        }

        /// <summary>
        /// It returns the default value, null for the certificate type, when cer.txt does not
        /// exist, and the caller treats that as a cache miss.
        /// </summary>
        public static T ReadFromBinaryFile<T>()
        {
            if (File.Exists(sCerPath) == false) return default(T);

            // The whole file is parsed as one certificate. The cast through object needs T to be
            // X509Certificate2 or one of its base types, or it throws InvalidCastException.
            byte[] rawData = File.ReadAllBytes(sCerPath);
            return (T)(object)new X509Certificate2(rawData);
        }

        public static void GetCardCertificate(string sDllPath = "c:\\Windows\\System32\\asepkcs.dll")
        {
            try
            {
                // A new ExternalSignature is built on every call, bound to the given PKCS#11
                // library, PIN and card serial. SignDirect later takes its certificate and sets
                // the instance as the signing provider.
                exSignature = new ExternalSignature(sDllPath, sPIN, sSN);
                // The cache is consulted only when this process already cached a certificate for
                // the same serial; otherwise the card is always read.
                if (sLastSerialNumber == sSN)
                {
                    var cert = ReadFromBinaryFile<X509Certificate2>();
                    if (cert == null)
                    {
                        // A cache miss falls back to the card and refills cer.txt;
                        // sLastSerialNumber already matches, so it is left as is.
                        X509Certificate2Collection certificateCollection = exSignature.GetCertificatesFromSmartCard();
                        if (certificateCollection.Count == 0)
                            throw new Exception("No certificate was found on the smart card.");
                        exSignature.PKCS11SignatureCertificate = certificateCollection[0];
                        WriteToBinaryFile(certificateCollection[0]);
                    }
                    else
                    {
                        exSignature.PKCS11SignatureCertificate = cert;
                    }
                }
                else
                {
                    // The first certificate on the card is taken as the signing certificate. An
                    // empty card raises a Pkcs11Exception with CKR_TOKEN_NOT_RECOGNIZED, which
                    // SignDirect answers by trying the other library.
                    X509Certificate2Collection certificateCollection = exSignature.GetCertificatesFromSmartCard();
                    if (certificateCollection.Count == 0)
                        throw new Net.Pkcs11Interop.Common.Pkcs11Exception("GetCertificatesFromSmartCard", Net.Pkcs11Interop.Common.CKR.CKR_TOKEN_NOT_RECOGNIZED);
                    exSignature.PKCS11SignatureCertificate = certificateCollection[0];
                    WriteToBinaryFile(certificateCollection[0]);
                    // Set last, so a failure above leaves the serial unrecorded and the next call
                    // reads the card again.
                    sLastSerialNumber = sSN;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public static int Sign(String[] args)
        {
            // Expects at least 19 positional arguments. Fewer throw IndexOutOfRangeException and
            // non-numeric values in numeric slots throw FormatException, and both reach Main's
            // catch. Flags are true only for the exact string "1".
            sPath = args[0];
            sSN = args[1];
            sPIN = args[2];
            bVisible = args[3] == "1";
            nLeft = Convert.ToInt32(args[4]);
            nTop = Convert.ToInt32(args[5]);
            nWidth = Convert.ToInt32(args[6]);
            nHeight = Convert.ToInt32(args[7]);
            bRelative = (args[8] == "1");
            bRightToLeft = (args[9] == "1");
            // Page 0 means every page and -1 the last page. Any page beyond the document's count
            // falls back to page 1 in SignDirect.
            nPage = Convert.ToInt32(args[10]);
            sReason = args[11];
            sLocation = args[12];
            sInfo = args[13];
            sBy = args[14];
            bDate = (args[15] == "1");
            sImagePath = args[16];
            nImageView = Convert.ToInt32(args[17]);
            nTimeout = Convert.ToInt32(args[18]);

            return SignDirect();
        }

        private static int SignDirect()
        {
            //PDF parameters.
            SignLib.Pdf.PdfSignature signature = new SignLib.Pdf.PdfSignature(serialNumber);
            try
            {
                //Analyzes PDF document and makes signature placeholder(placeholder for PDF digital signature)
                signature.LoadPdfDocument(sPath);
            }
            catch (Exception)
            {
                throw;
            }
            //Signing PDF document with ExternalSignature
            signature.HashAlgorithm = SignLib.HashAlgorithm.Sha256;
            // For all pages, nPage becomes 1 so the page size and the relative scaling below have
            // a concrete page to measure.
            if (nPage == 0)
            {
                signature.SignatureAppearsOnAllPages = true;
                nPage = 1;
                //Sets PDF signature appears on all pages
            }
            else if (nPage == -1)
            {
                signature.SignaturePage = signature.DocumentProperties.NumberOfPages;
                nPage = signature.DocumentProperties.NumberOfPages;
            }
            else
            {
                // For example, a 3-page document with nPage 5 is signed on page 1.
                if (signature.DocumentProperties.NumberOfPages < nPage)
                    nPage = 1;
                signature.SignaturePage = nPage;
            }
            var size = signature.DocumentProperties.DocumentPageSize(nPage);
            double nLeftDbl = Convert.ToDouble(nLeft);
            double nTopDbl = Convert.ToDouble(nTop);
            double nHeightDbl = Convert.ToDouble(nHeight);
            double nWidthDbl = Convert.ToDouble(nWidth);

            // Relative coordinates are given against a viewer page 841 units tall and are rescaled
            // to this page's height as read by the Debenu library. For example, a page height of
            // 595 gives a ratio of about 0.7075, so nLeft 100 becomes about 70.75 and later rounds
            // to 71.
            if (bRelative)
            {
                string sLibPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\DebenuPDFLibraryDLL1016.dll";
                DebenuPDFLibraryDLL1016.PDFLibrary sObj = new DebenuPDFLibraryDLL1016.PDFLibrary(sLibPath);
                // A load or unlock failure returns -1 before any card access or file write.
                if (sObj.LibraryLoaded() == false)
                {
                    System.Console.WriteLine("Debenu library not loaded");
                    return -1;
                }
                sObj.UnlockKey("YOUR-DEBENU-UNLOCK-KEY");
                if (sObj.Unlocked() == 0)
                {
                    System.Console.WriteLine("Wrong debenu unlock key");
                    return -1;
                }
                //Load pdf document
                sObj.LoadFromFile(sPath, "");

                sObj.SelectPage(nPage);
                double pageHeight = sObj.PageHeight();
                sObj.PageWidth();
                int viewerPageHeight = 841;

                double ratio = pageHeight / viewerPageHeight;
                nLeftDbl = nLeftDbl * ratio;
                nTopDbl = nTopDbl * ratio;
                nHeightDbl = nHeightDbl * ratio;
                nWidthDbl = nWidthDbl * ratio;
            }
            // Convert.ToInt16 rounds to the nearest whole number and throws OverflowException
            // outside -32768 to 32767.
            short iLeft = Convert.ToInt16(nLeftDbl);
            // Top and height are each rounded to short, then subtracted from size.Y. For example,
            // size.Y 842, top 100 and height 50 give 692.
            short iTop = Convert.ToInt16(size.Y - Convert.ToInt16(nTopDbl) - Convert.ToInt16(nHeightDbl));
            short iWidth = Convert.ToInt16(nWidthDbl);
            short iHeight = Convert.ToInt16(nHeightDbl);

            signature.SignatureAdvancedPosition = new Rectangle(iLeft, iTop, iWidth, iHeight);


            // Reason, location, image and text are set only for a visible signature; with bVisible
            // false the position above is still assigned but the text block is skipped.
            signature.VisibleSignature = bVisible;
            if (bVisible)
            {
                signature.SigningReason = sReason;
                signature.SigningLocation = sLocation;
                // An image path that is empty, or that names no existing file, is ignored without
                // error, and the signature gets text only.
                if (sImagePath.Length > 0)
                {
                    if (File.Exists(sImagePath))
                    {
                        signature.SignatureImage = File.ReadAllBytes(sImagePath);
                        // nImageView -1 gives image only, 1 gives image then text, and any other
                        // value gives text then image.
                        switch (nImageView)
                        {
                            case -1:
                                signature.SignatureImageType = SignLib.Pdf.SignatureImageType.ImageOnly;
                                break;
                            case 1:
                                signature.SignatureImageType = SignLib.Pdf.SignatureImageType.ImageThenText;
                                break;
                            default:
                                signature.SignatureImageType = SignLib.Pdf.SignatureImageType.TextThenImage;
                                break;
                        }
                    }
                }
                // Each non-empty field adds one CRLF-terminated line in a fixed order: signer,
                // location, contact, reason, then the local time if bDate is set.
                string sText = "";
                if (sBy != "")
                {
                    sText = "Signed by:" + sBy + "\r\n";
                }
                if (sLocation != "")
                {
                    sText += "Signing Location:" + sLocation + "\r\n";
                }
                if (sInfo != "")
                {
                    sText += "Contact Information:" + sInfo + "\r\n";
                }
                if (sReason != "")
                {
                    sText += "Signing Reason:" + sReason + "\r\n";
                }
                if (bDate == true)
                {
                    sText += "Date:" + DateTime.Now.ToString("yyyy.MM.dd HH:mm") + "\r\n";
                }
                signature.SignatureText = sText;
                if (bRightToLeft == true)
                {
                    signature.TextDirection = SignLib.Pdf.TextDirection.TextRightToLeft;
                }
                else
                {
                    signature.TextDirection = SignLib.Pdf.TextDirection.TextLeftToRight;
                }
            }
            bool bFound = false;

            // asepkcs.dll is tried first, and any failure except a wrong PIN falls through to
            // eTPKCS11.dll. CKR_PIN_INCORRECT is rethrown at once, so the PIN is not tried again
            // on the second library.
            try
            {
                Console.WriteLine("GetCardCertificate with asepkcs.dll");
                GetCardCertificate("c:\\Windows\\System32\\asepkcs.dll");
                bFound = true;
            }
            catch (Exception e)
            {
                if (e is Net.Pkcs11Interop.Common.Pkcs11Exception)
                {
                    if ((e as Net.Pkcs11Interop.Common.Pkcs11Exception).RV == Net.Pkcs11Interop.Common.CKR.CKR_PIN_INCORRECT)
                    {
                        throw;
                    }
                }
            }

            if (!bFound)
            {
                try
                {
                    // A failure here ends signing: the exception reaches Main and the PDF at sPath
                    // is not written.
                    Console.WriteLine("GetCardCertificate with eTPKCS11.dll");
                    GetCardCertificate("c:\\Windows\\System32\\eTPKCS11.dll");
                    bFound = true;
                }
                catch (Exception)
                {
                    Console.WriteLine("No certificate was found on the smart card.");
                    throw;
                }
            }

            // exSignature comes from the successful GetCardCertificate call. Its certificate is
            // embedded in the PDF, and the instance becomes SignLib's static external provider.
            signature.DigitalSignatureCertificate = exSignature.PKCS11SignatureCertificate;

            // Both settings must be in place before ApplyDigitalSignature produces the bytes that
            // overwrite the input file at sPath.
            SignLib.Certificates.DigitalCertificate.UseExternalSignatureProvider = exSignature;

            //Places signature in placeholder that was created in PDF document while loading.
            File.WriteAllBytes(sPath, signature.ApplyDigitalSignature());

            Console.WriteLine("The PDF signature was created." + Environment.NewLine);
            return 0;
        }
    }
}
