/*
 * Tests the card window, the card list and ExternalSignature against SoftHSM tokens that Card.Make
 * creates in fresh temporary folders. Each test builds its own tokens first, because the latest
 * Make call points this process's SOFTHSM2_CONF at its folder. Slot order may differ from creation
 * order, so serials are read back with Card.SlotOrder, and expected names are chosen by comparing
 * a slot's serial with those Make returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ZalmeTra.Tests
{
    /// <summary>The card window, the card list and ExternalSignature's calls, in this process.</summary>
    public class CardTests
    {
        static readonly byte[] Data = Encoding.ASCII.GetBytes("data to sign");
        static readonly Oid Sha256 = new Oid("2.16.840.1.101.3.4.2.1");

        [Fact]
        public void WindowShowsOneTabPerCardAndOkPrintsSerialAndSubject()
        {
            string card = Card.NewDir();
            string a = Card.Make(card, "a", "1234", "Alpha", "OrgA");
            string b = Card.Make(card, "b", "1234", "Beta", "OrgB");
            string[] order = Card.SlotOrder(card);
            // The token is listed under asepkcs.dll alone, so each card has one tab.
            string et = Path.Combine(Environment.GetEnvironmentVariable("LD_LIBRARY_PATH").Split(':')[0], "c:\\Windows\\System32\\eTPKCS11.dll");
            // Path.Combine keeps the Windows-style name as one file inside the first
            // LD_LIBRARY_PATH folder; renaming it to .off hides that module until the finally
            // block renames it back.
            Card.Exec(new System.Diagnostics.ProcessStartInfo("mv", Card.Quote(et, et + ".off")));
            // OK writes its result to Console.Out, so the original writer is kept and restored in
            // finally, even when an assertion fails.
            TextWriter stdout = Console.Out;
            try
            {
                var form = new frmAddCard();
                form.Show();
                // DoEvents runs the pending window messages before the controls are read.
                Application.DoEvents();
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                Assert.Equal(TabDrawMode.OwnerDrawFixed, tabs.DrawMode);
                Assert.Equal(2, tabs.TabPages.Count);
                TabPage second = tabs.TabPages[1];
                Assert.StartsWith("SoftHSM project\nSoftHSM v2 Key ", second.Text);
                ListView rows = second.Controls.OfType<ListView>().Single();
                // Row 2, column 1 shows a token serial, which must be the second slot's.
                Assert.Equal(10, rows.Items.Count);
                Assert.Equal(order[1], rows.Items[2].SubItems[1].Text);

                var output = new StringWriter();
                Console.SetOut(output);
                // OK prints serial|common name of the selected card; the expected name depends on
                // which token landed in the second slot.
                tabs.SelectedIndex = 1;
                ((Button)form.AcceptButton).PerformClick();
                Assert.Equal(order[1] + "|" + (order[1] == a ? "Alpha" : "Beta"), output.ToString().Trim());

                // With no card listed, OK closes the window and prints nothing.
                Card.Make(Card.NewDir(), "none");
                // The token made above has no certificate, and its new folder is now this
                // process's SOFTHSM2_CONF, so this window lists no card.
                var empty = new frmAddCard();
                empty.Show();
                Application.DoEvents();
                output.GetStringBuilder().Clear();
                ((Button)empty.AcceptButton).PerformClick();
                Assert.True(empty.IsDisposed);
                Assert.Equal("", output.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Card.Exec(new System.Diagnostics.ProcessStartInfo("mv", Card.Quote(et + ".off", et)));
            }
        }

        [Fact]
        public void GetCardsReadsBothModulesAndLeavesOutTokensWithoutCertificate()
        {
            string card = Card.NewDir();
            Card.Make(card, "c1", "1234", "Signer1", "Org1");
            string none = Card.Make(card, "none");
            // Certificates are added until one comes before the token without.
            for (int i = 2; Card.SlotOrder(card)[0] == none; i++)
            {
                Card.Make(card, "c" + i, "1234", "Signer" + i, "Org" + i);
            }
            string[] withCert = Card.SlotOrder(card).Where(s => s != none).ToArray();

            var cards = ExternalSignature.GetCards();

            // Each certified token appears once per module: all of them with CardType 1, then all
            // again with CardType 2, and the token without certificate appears in neither.
            Assert.Equal(withCert.Concat(withCert), cards.Select(c => c.TokenSerial));
            Assert.Equal(withCert.Select(s => "1").Concat(withCert.Select(s => "2")), cards.Select(c => c.CardType));
            X509Certificate2 cert = new ExternalSignature(Card.Module, "1234", withCert[0]).GetCertificatesFromSmartCardWithoutPinCheck()[0];
            SmartCard first = cards[0];
            // n is the number in the first card's common name, so the test need not know which
            // token comes first. Issuer fields are expected to equal subject fields, dates to
            // match DateTime.ToString, and the label to be trimmed of PKCS#11 blank padding.
            string n = first.SubjectName.Substring("Signer".Length);
            Assert.Equal(new[] { "Signer" + n, "Org" + n, "Signer" + n, "Org" + n, cert.SerialNumber, cert.NotBefore.ToString(), cert.NotAfter.ToString(), "c" + n },
                new[] { first.IssuerName, first.IssuerOrganization, first.SubjectName, first.SubjectOrganization, first.SerialNumber, first.ValidFrom, first.ValidTo, first.TokenLabel.Trim() });
        }

        [Fact]
        public void GetSerialNumberFindsTokenByCertificateNameOrPin()
        {
            string card = Card.NewDir();
            string a = Card.Make(card, "a", "1234", "Alpha", "Org");
            string b = Card.Make(card, "b", "1234", "Beta", "Org");
            string other = Card.Make(card, "p", "5678", "Gamma", "Org");
            string[] order = Card.SlotOrder(card).Where(s => s != other).ToArray();
            var signature = new ExternalSignature(Card.Module);

            // PIN plus common name finds the token whose certificate bears that name, and an
            // unknown name gives ""; with a PIN alone, the token holding PIN 5678 is found.
            Assert.Equal(order[1], signature.GetSerialNumber("1234", order[1] == a ? "Alpha" : "Beta"));
            Assert.Equal("", signature.GetSerialNumber("1234", "Nobody"));
            Assert.Equal(other, signature.GetSerialNumber("5678"));
        }

        [Fact]
        public void CheckPkcs11LibraryPathLoadsModuleOrThrows()
        {
            Card.Make(Card.NewDir(), "a", "1234", "Alpha", "Org");
            // The constructor's path is not the one checked; CheckPkcs11LibraryPath loads the
            // module passed to it.
            var signature = new ExternalSignature("none");

            Assert.True(signature.CheckPkcs11LibraryPath(Card.Module));
            Assert.ThrowsAny<Exception>(() => signature.CheckPkcs11LibraryPath("/nonexistent/module.so"));
        }

        [Fact]
        public void UnknownSerialUsesFirstTokenToReadAndSign()
        {
            string card = Card.NewDir();
            string a = Card.Make(card, "a", "1234", "Alpha", "Org");
            string b = Card.Make(card, "b", "1234", "Beta", "Org");
            string first = Card.SlotOrder(card)[0] == a ? "Alpha" : "Beta";
            var signature = new ExternalSignature(Card.Module, "1234", "no such serial");

            X509Certificate2 cert = signature.GetCertificatesFromSmartCardWithoutPinCheck()[0];
            Assert.Equal(first, cert.GetNameInfo(X509NameType.SimpleName, false));
            signature.PKCS11SignatureCertificate = cert;
            byte[] signed = signature.ApplySignatureWithoutPinCheck(Data, Sha256);

            // The result must verify as plain SHA256withRSA over Data itself, with the public key
            // of the certificate read from the card.
            var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256withRSA");
            verifier.Init(false, new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey());
            verifier.BlockUpdate(Data, 0, Data.Length);
            Assert.True(verifier.VerifySignature(signed));
        }

        [Fact]
        public void ApplySignatureWithWrongPinRecordsItHashed()
        {
            string card = Card.NewDir();
            string serial = Card.Make(card, "a", "1234", "Alpha", "Org");
            X509Certificate2 cert = new ExternalSignature(Card.Module, "1234", serial).GetCertificatesFromSmartCardWithoutPinCheck()[0];
            // The record is written beside the entry assembly, in a file named after the token
            // serial.
            string file = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), serial + ".txt");
            var signature = new ExternalSignature(Card.Module, "9999", serial) { PKCS11SignatureCertificate = cert };

            Exception e = Assert.ThrowsAny<Exception>(() => signature.ApplySignature(Data, Sha256));

            Assert.Equal("PKCS#11 signature cannot be performed: The card cannot be accessed because the wrong PIN was presented", e.Message);
            // The recorded PIN is refused again with the same cause.
            Assert.Equal(e.Message, Assert.ThrowsAny<Exception>(() => signature.ApplySignature(Data, Sha256)).Message);
            // After two refusals the file holds one line, two Base64 fields joined by a colon,
            // with the PIN not in clear. It is deleted before the format checks, so a failing
            // assertion leaves nothing for the next run.
            string line = File.ReadAllLines(file).Single();
            File.Delete(file);
            Assert.Matches("^[A-Za-z0-9+/=]+:[A-Za-z0-9+/=]+$", line);
            Assert.DoesNotContain("9999", line);
        }
    }
}
