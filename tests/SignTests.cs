/*
 * Exercises the sign command end to end. Each test builds a card directory and a test PDF through
 * the Card helper, runs the command with arguments from Card.SignArgs, and checks the results. The
 * checks cover the exit code, the output text, files left in the run's directory, and the signed
 * PDF's widget rectangles, page text and pixels. Card.Run returns a tuple of exit code, output and
 * the directory holding cer.txt, the log and any PIN record. Failing runs go through Fails, which
 * also checks that the PDF bytes did not change.
 */
using System;
using System.IO;
using System.Linq;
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
            // Each test gets its own card directory, so no state is shared between tests.
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);
            // The image view value 1 puts the image in the left half only, as the
            // ImageViewLaysOutImageAndText theory shows.
            string[] args = Card.SignArgs(pdf, serial, image: RedImage(), imageView: "1");
            var r = Card.Run(card, args);

            // The output is passed as the assertion message so that a failure shows what the
            // command printed.
            Assert.True(r.Item1 == 0, r.Item2);
            Assert.Contains("Successfully signed", r.Item2);
            // The run writes the signing certificate to cer.txt, and the signature is then checked
            // against that certificate.
            var cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(r.Item3, "cer.txt")));
            Assert.Equal("Test Signer", cert.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(Card.SignatureVerifies(pdf, cert));
            // Top 100 and height 50 on a page 842 high: the bottom edge is at 692.
            Assert.Equal(new[] { "50 692 250 742" }, Card.Rects(pdf));
            Assert.Contains("Signedby:TestSigner", Card.Text(pdf, 1).Replace(" ", ""));
            string[] log = File.ReadAllLines(Path.Combine(r.Item3, "ZalmeTra.log"));
            // The first log line must end with every argument except the third, joined with commas
            // and followed by a trailing comma.
            Assert.EndsWith(" " + string.Join(",", args.Where((a, i) => i != 2)) + ",", log[0]);
            Assert.EndsWith(" Successfully signed", log[1]);
        }

        [Fact]
        public void PageZeroIsEveryPageMinusOneTheLastAndPastTheEndTheFirst()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            // Each PDF gets its own page setting: three pages for 0 and -1, and two pages for 5,
            // which is past the end.
            string all = Card.MakePdf(3), last = Card.MakePdf(3), past = Card.MakePdf(2);

            Assert.Equal(0, Card.Run(card, Card.SignArgs(all, serial, page: "0")).Item1);
            Assert.Equal(0, Card.Run(card, Card.SignArgs(last, serial, page: "-1")).Item1);
            Assert.Equal(0, Card.Run(card, Card.SignArgs(past, serial, page: "5")).Item1);

            // With page 0 only the first page gets a widget rectangle. The signer text still
            // appears on pages 2 and 3.
            Assert.Equal(new[] { "50 692 250 742", "", "" }, Card.Rects(all));
            Assert.All(new[] { 2, 3 }, p => Assert.Contains("Signedby:TestSigner", Card.Text(all, p).Replace(" ", "")));
            Assert.Equal(new[] { "", "", "50 692 250 742" }, Card.Rects(last));
            // Page 5 of a two-page file falls back to the first page.
            Assert.Equal(new[] { "50 692 250 742", "" }, Card.Rects(past));
        }

        [Fact]
        public void InvisibleSignatureHasNoBox()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);
            var r = Card.Run(card, Card.SignArgs(pdf, serial, visible: "0"));

            Assert.Equal(0, r.Item1);
            Assert.True(Card.SignatureVerifies(pdf, new X509Certificate2(File.ReadAllBytes(Path.Combine(r.Item3, "cer.txt")))));
            // An invisible signature still has a widget, but its rectangle is all zeros.
            Assert.Equal(new[] { "0 0 0 0" }, Card.Rects(pdf));
            Assert.DoesNotContain("Signed", Card.Text(pdf, 1));
        }

        /// <summary>
        /// Each case gives the image view and whether the left and right sample points should be
        /// red. With -1 both halves are red, with 1 only the left half, and with 7 only the right
        /// half.
        /// </summary>
        [Theory]
        [InlineData("-1", true, true)]
        [InlineData("1", true, false)]
        [InlineData("7", false, true)]
        public void ImageViewLaysOutImageAndText(string view, bool leftRed, bool rightRed)
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);

            Assert.Equal(0, Card.Run(card, Card.SignArgs(pdf, serial, image: RedImage(), imageView: view)).Item1);

            // The box spans x 50 to 250 and y 100 to 150 from the upper left.
            Assert.Equal(new[] { leftRed, rightRed }, new[] { Card.IsRed(pdf, 1, 100, 125), Card.IsRed(pdf, 1, 200, 125) });
        }

        [Fact]
        public void MissingImageSignsWithoutImage()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);

            // An image path that does not exist still lets the sign succeed with exit 0.
            Assert.Equal(0, Card.Run(card, Card.SignArgs(pdf, serial, image: "/nonexistent/image.bmp", imageView: "-1")).Item1);

            Assert.False(Card.IsRed(pdf, 1, 100, 125) || Card.IsRed(pdf, 1, 200, 125));
            Assert.Contains("Signedby:TestSigner", Card.Text(pdf, 1).Replace(" ", ""));
        }

        [Fact]
        public void WrongPinIsRecordedRefusedAgainAndClearedByTheRightPin()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);

            // A wrong PIN fails and leaves a record named after the card serial in the run
            // directory.
            var first = Fails(pdf, "CKR_PIN_INCORRECT", () => Card.Run(card, Card.SignArgs(pdf, serial, pin: "9999")));
            Assert.Contains("Sign Failed with error : ", first.Item2);
            Assert.DoesNotContain("eTPKCS11", first.Item2);
            string record = Path.Combine(first.Item3, serial + ".txt");
            string line = File.ReadAllLines(record).Single();
            // The record is one line of two base64-like parts joined by a colon, and the PIN
            // digits must not appear in it.
            Assert.Matches("^[A-Za-z0-9+/=]+:[A-Za-z0-9+/=]+$", line);
            Assert.DoesNotContain("9999", line);

            // RunIn reuses the first run's directory, so the record is still there when the same
            // wrong PIN is tried again.
            Fails(pdf, "CKR_PIN_INCORRECT", () => Card.RunIn(first.Item3, card, Card.SignArgs(pdf, serial, pin: "9999")));

            var right = Card.RunIn(first.Item3, card, Card.SignArgs(pdf, serial));
            Assert.Equal(0, right.Item1);
            // A successful sign with the right PIN deletes the record.
            Assert.False(File.Exists(record));
        }

        [Fact]
        public void SecondModuleIsTriedAndNoTokenFails()
        {
            string card = Card.NewDir();
            // The last argument names the module that holds the token. The output shows the first
            // module tried before the second one signs.
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org", "eTPKCS11.dll");
            string pdf = Card.MakePdf(1);
            var r = Card.Run(card, Card.SignArgs(pdf, serial));
            Assert.Equal(0, r.Item1);
            Assert.Matches("(?s)GetCardCertificate with asepkcs.dll.*GetCardCertificate with eTPKCS11.dll.*Successfully signed", r.Item2);

            string none = Card.NewDir();
            // An empty module name leaves no token, so the sign must fail with no certificate
            // found.
            Card.Make(none, "card", "1234", "Test Signer", "Test Org", "");
            string unsigned = Card.MakePdf(1);
            Fails(unsigned, "No certificate was found on the smart card.", () => Card.Run(none, Card.SignArgs(unsigned, serial)));
        }

        [Fact]
        public void RelativeModeStopsAtTheUnlockCheck()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "card", "1234", "Test Signer", "Test Org");
            string pdf = Card.MakePdf(1);

            Fails(pdf, "Wrong debenu unlock key", () => Card.Run(card, Card.SignArgs(pdf, serial, relative: "1")));
        }

        [Fact]
        public void BadArgumentsFail()
        {
            string pdf = Card.MakePdf(1);
            string[] args = Card.SignArgs(pdf, "0000");
            string[] notNumber = (string[])args.Clone();
            notNumber[4] = "left";

            // Two bad argument lists are tried: the full list cut to 18 entries, and the list with
            // its fifth entry set to a word instead of a number.
            foreach (string[] bad in new[] { args.Take(18).ToArray(), notNumber })
            {
                // Each bad run gets a fresh directory with no card made in it.
                Fails(pdf, "Sign Failed with error : ", () => Card.Run(Card.NewDir(), bad));
            }
        }

        /// <summary>Runs a sign that must exit with -1, say message and leave the PDF as it was.</summary>
        static Tuple<int, string, string> Fails(string pdf, string message, Func<Tuple<int, string, string>> run)
        {
            byte[] before = File.ReadAllBytes(pdf);
            var r = run();
            // The exit code -1 is compared after masking to its low byte, which is 255.
            Assert.Equal(-1 & 0xff, r.Item1);
            Assert.Contains(message, r.Item2);
            // A failed run must leave the PDF byte for byte as it was.
            Assert.Equal(before, File.ReadAllBytes(pdf));
            return r;
        }

        static string RedImage()
        {
            string path = Path.Combine(Card.NewDir(), "image.bmp");
            // A 40 by 20 bitmap filled with red is saved as BMP in its own fresh directory. That
            // gives the pixel checks a colour they can detect.
            using (var bmp = new System.Drawing.Bitmap(40, 20))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.Red);
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            return path;
        }
    }
}
