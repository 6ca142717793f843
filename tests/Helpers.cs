/*
 * Builds SoftHSM tokens through make-card.sh, runs the built program under Mono against them, and
 * inspects PDFs with BouncyCastle, PDFsharp, pdftoppm and pdftotext. Make sets SOFTHSM2_CONF for
 * the whole test process, so in-process card calls see the latest Make folder. The assembly
 * attribute runs tests one at a time, so this variable and Console.Out don't change under a
 * running test. Every external command goes through Exec, with arguments built by Quote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using PdfSharp.Pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeTra.Tests
{
    /// <summary>SoftHSM cards made with stubs/make-card.sh, and the program run as a process.</summary>
    public static class Card
    {
        /// <summary>
        /// FindRoot climbs folders until one holds stubs/make-card.sh; TrimEnd drops the trailing
        /// slash so GetDirectoryName gives the parent, e.g. /r/bin/Debug/net48/ becomes
        /// /r/bin/Debug.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public const string Module = "c:\\Windows\\System32\\asepkcs.dll";

        static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "stubs", "make-card.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits without hyphens; these folders are not deleted
            // here.
            string dir = Path.Combine(Path.GetTempPath(), "zalmetra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Adds a token to dir and returns its serial; no certificate when cn is "". This process's
        /// SOFTHSM2_CONF then points at dir.
        /// </summary>
        public static string Make(string dir, string label, string pin = "1234", string cn = "", string org = "", string modules = "asepkcs.dll eTPKCS11.dll")
        {
            var psi = new ProcessStartInfo("bash", Quote(Path.Combine(Root, "stubs", "make-card.sh"), dir, label, pin, cn, org));
            psi.EnvironmentVariables["MODULES"] = modules;
            // Exec appends stderr after stdout, so the serial is only clean if the script writes
            // nothing to stderr.
            string serial = Exec(psi).Item2.Trim();
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            return serial;
        }

        /// <summary>The token serials of dir in the order of their slots.</summary>
        public static string[] SlotOrder(string dir)
        {
            var psi = new ProcessStartInfo("softhsm2-util", "--show-slots");
            psi.EnvironmentVariables["SOFTHSM2_CONF"] = Path.Combine(dir, "softhsm2.conf");
            // Each "Serial number:" followed on its own line by a non-blank value yields one
            // serial; neither part of the pattern crosses a newline.
            return Regex.Matches(Exec(psi).Item2, @"Serial number:[ \t]+(\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>Runs a copy of the built exe on the card in cardDir: exit code, output, exe folder.</summary>
        public static Tuple<int, string, string> Run(string cardDir, params string[] args)
        {
            string exeDir = NewDir();
            // Logs and .txt records from earlier runs in the build folder are left behind, so each
            // run starts from a fresh copy.
            foreach (string f in Directory.GetFiles(Root + "/bin/Debug/net48").Where(f => !f.EndsWith(".log") && !f.EndsWith(".txt")))
            {
                File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)));
            }
            return RunIn(exeDir, cardDir, args);
        }

        /// <summary>Runs the exe again in the folder of an earlier run.</summary>
        public static Tuple<int, string, string> RunIn(string exeDir, string cardDir, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Quote(new[] { Path.Combine(exeDir, "ZalmeTra.exe") }.Concat(args).ToArray()));
            psi.EnvironmentVariables["SOFTHSM2_CONF"] = Path.Combine(cardDir, "softhsm2.conf");
            // Module names resolve from the card's lib folder, and MONO_IOMAP=all has Mono map
            // Windows-style paths to Unix ones.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(cardDir, "lib");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var r = Exec(psi);
            return Tuple.Create(r.Item1, r.Item2, exeDir);
        }

        /// <summary>The 19 arguments of the sign command, visible box at 50,100 of 200x50 on page 1.</summary>
        public static string[] SignArgs(string pdf, string serial, string pin = "1234", string visible = "1", string page = "1", string image = "", string imageView = "0", string relative = "0")
        {
            return new[] { pdf, serial, pin, visible, "50", "100", "200", "50", relative, "0", page, "Approval", "Zagreb", "info@example.com", "Test Signer", "1", image, imageView, "30000" };
        }

        internal static Tuple<int, string> Exec(ProcessStartInfo psi)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // stderr is drained asynchronously while stdout is read, so a full pipe cannot
                // stall the child; the result is exit code, then stdout followed by stderr.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        internal static string Quote(params string[] args)
        {
            // Each argument is quoted with backslashes and quotes escaped, e.g. a"b\c becomes
            // "a\"b\\c".
            return string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        }

        public static string MakePdf(int pages)
        {
            string path = Path.Combine(NewDir(), "doc.pdf");
            var doc = new PdfDocument();
            for (int i = 0; i < pages; i++)
            {
                doc.AddPage();
            }
            doc.Save(path);
            return path;
        }

        /// <summary>Checks the PDF's CMS over its byte ranges with the given certificate.</summary>
        public static bool SignatureVerifies(string pdf, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            byte[] bytes = File.ReadAllBytes(pdf);
            Match m = Regex.Match(Encoding.ASCII.GetString(bytes), @"/ByteRange\s*\[\s*(\d+) (\d+) (\d+) (\d+)");
            if (!m.Success) return false;
            int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
            // Only the first /ByteRange is read; r[0] is ignored and the first range is taken from
            // offset 0 with length r[1].
            byte[] signedBytes = bytes.Take(r[1]).Concat(bytes.Skip(r[2]).Take(r[3])).ToArray();
            // The hex Contents sit between offsets r[1] and r[2] inside < and >, hence the +1 and
            // -2. For [0 1000 9194 500], chars 1001 to 9192 give 8192 hex digits, or 4096 bytes.
            string hex = Encoding.ASCII.GetString(bytes, r[1] + 1, r[2] - r[1] - 2);
            byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            // ReadObject reads only the DER object, so zero padding after it in Contents is
            // dropped before parsing.
            var signed = new CmsSignedData(new CmsProcessableByteArray(signedBytes), new Org.BouncyCastle.Asn1.Asn1InputStream(cms).ReadObject().GetEncoded());
            X509Certificate bc = new X509CertificateParser().ReadCertificate(cert.RawData);
            SignerInformation signer = signed.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // Single throws unless there is exactly one signer and one embedded certificate.
            return signer.Verify(bc) && signed.GetCertificates("Collection").GetMatches(null).Cast<X509Certificate>().Single().Equals(bc);
        }

        /// <summary>Whether the pixel at x, y (points from the upper left) of page (1-based) is red.</summary>
        public static bool IsRed(string pdf, int page, int x, int y)
        {
            // At 72 dpi one pixel equals one point, and pdftoppm crops to that pixel. "$0" passes
            // the PDF path as an argument instead of splicing it into the command text.
            var psi = new ProcessStartInfo("sh", Quote("-c", $"pdftoppm -r 72 -f {page} -l {page} -x {x} -y {y} -W 1 -H 1 \"$0\" | od -An -tu1", pdf));
            // The last three numbers are the pixel's red, green and blue bytes; the PPM header
            // values come first.
            int[] rgb = Exec(psi).Item2.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Reverse().Take(3).Reverse().Select(int.Parse).ToArray();
            return rgb[0] > 200 && rgb[1] < 80 && rgb[2] < 80;
        }

        public static string Text(string pdf, int page)
        {
            return Exec(new ProcessStartInfo("pdftotext", Quote("-f", page.ToString(), "-l", page.ToString(), pdf, "-"))).Item2;
        }

        /// <summary>The /Rect of every signature widget, by page (1-based).</summary>
        public static string[] Rects(string pdf)
        {
            var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // Every /Annots entry must be an indirect reference to a dictionary; pages without
            // annotations yield "", and rectangles are rounded to whole points.
            return doc.Pages.Cast<PdfPage>().Select(p => string.Join(";", (p.Elements.GetArray("/Annots")?.Elements.Select(a => ((PdfSharp.Pdf.Advanced.PdfReference)a).Value as PdfDictionary) ?? new PdfDictionary[0]).Select(a => a.Elements.GetRectangle("/Rect")).Select(x => $"{x.X1:0} {x.Y1:0} {x.X2:0} {x.Y2:0}"))).ToArray();
        }
    }
}
