/*
 * Finds PKCS#11 smart-card tokens, reads their X.509 certificates and signs data with a token's
 * RSA private key, loading the PKCS#11 module from the path held in the instance (GetSmartCards
 * uses its argument instead). Each public method loads the module, lists slots with a token
 * present, opens a read-only session and, where needed, logs in with the stored PIN; the token is
 * picked by comparing its serial number with the stored one. Signing finds the token certificate
 * whose thumbprint equals PKCS11SignatureCertificate, takes its CKA_ID, finds the private key with
 * the same CKA_ID, hashes the data on the host and has the token sign a DER DigestInfo with
 * CKM_RSA_PKCS. GetCertificatesFromSmartCard and ApplySignature keep a salted hash of the last PIN
 * the token refused in a file beside the entry executable and refuse that PIN without sending it
 * again; the WithoutPinCheck variants do not use this file. GetCards and GetSmartCards list
 * inserted cards with details taken from their certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.IO;

using SignLib.Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;

using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace ZalmeTra
{
    /// <summary>
    /// Holds one library path, PIN and token serial per instance; every operation creates and
    /// disposes its own Pkcs11 object and session, so no PKCS#11 state outlives a call.
    /// </summary>
    public class ExternalSignature : IExternalSignature
    {

        /// <summary>
        /// Path of the PKCS#11 module that the instance methods load; CheckPkcs11LibraryPath
        /// overwrites it, and GetSmartCards ignores it in favour of its parameter.
        /// </summary>
        private string _pkcs11LibraryPath;

        /// <summary>
        /// PIN used for every CKU_USER login and for the rejected-PIN check; it stays null when the
        /// one-argument constructor is used.
        /// </summary>
        private string _smartCardPin;

        /// <summary>
        /// Token serial that picks the slot by comparison with TokenInfo.SerialNumber; it is also
        /// the base name of the rejected-PIN file.
        /// </summary>
        private string _smartCardSN;

        /// <summary>
        /// Returns the stored token serial, which is null after the one-argument constructor.
        /// </summary>
        public string SN()
        {
            return _smartCardSN;
        }
        /// <summary>
        /// Sets only the library path; PIN and serial stay null. GetCards uses this form only for
        /// listing cards.
        /// </summary>
        public ExternalSignature(string pathToPKCS11Module)
        {
            _pkcs11LibraryPath = pathToPKCS11Module;
        }

        /// <summary>
        /// Stores all three values as given, with no check; the PIN reaches no token until a method
        /// logs in.
        /// </summary>
        public ExternalSignature(string pathToPKCS11Module, string smartCardPin, string smartCardSN)
        {
            _pkcs11LibraryPath = pathToPKCS11Module;
            _smartCardPin = smartCardPin;
            _smartCardSN = smartCardSN;
        }

        /// <summary>
        /// Must be set before ApplySignature or ApplySignatureWithoutPinCheck is called. The key is
        /// chosen as the one whose CKA_ID equals the CKA_ID of the token certificate with this
        /// thumbprint.
        /// </summary>
        public X509Certificate2 PKCS11SignatureCertificate { get; set; }

        /// <summary>
        /// Reads certificates from the smart card whose token serial number matches and returns them in X509Certificate2Collection.
        /// </summary>
        /// <returns>Certificates from the smart card with the matching serial number</returns>
        public X509Certificate2Collection GetCertificatesFromSmartCard() 
        { 
            
            // Results collect here; an empty collection comes back when no inserted token has the
            // stored serial, since non-matching slots are skipped without error.
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection(); 
            
            
            // The module is loaded for this call only and unloaded when the using block ends,
            // after every session below has been disposed.
            using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded)) 
            { 
                // Check if PKCS#11 slots are present 
                if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0) 
                    throw new CryptographicException("PKCS#11 smart card is not present."); 
                
                // Get list of slots with inserted tokens 
                List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent); 
                
                // Set once the token with the stored serial is reached; from then on errors are
                // passed to the caller instead of being swallowed by the catch at the end of the
                // loop.
                bool bMatched = false;
                //if token is specified
                foreach (Slot slot in slots)
                {
                    try
                    {
                        // Open PKCS#11 session 
                        using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                        {
                            // A session is opened on every slot before its serial is checked; the
                            // continue below leaves the using block, which disposes that session.
                            TokenInfo TokInfo = slot.GetTokenInfo();
                            if (_smartCardSN == TokInfo.SerialNumber)
                            {
                                bMatched = true;
                                // The rejected-PIN file sits in the folder of the entry executable
                                // and is named after the serial, e.g. serial 1234 gives 1234.txt
                                // in that folder.
                                string exeFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                                // Name of file recording the last rejected PIN
                                string fileName = _smartCardSN + ".txt";
                                // Get exsisting file's full path
                                string localFile = Path.Combine(exeFolder, fileName);
                                // The stored PIN is checked against the last refused one before
                                // logging in, so a PIN the token already refused is not presented
                                // to it again.
                                try
                                {
                                    if (File.Exists(localFile) == true)
                                    {
                                        using (StreamReader lines = new StreamReader(localFile))
                                        {
                                            // Only the first line is read; a missing or empty
                                            // first line leaves the file in place and the login
                                            // goes ahead.
                                            string line = lines.ReadLine();
                                            if (line != null)
                                            {
                                                if (line.Length > 0)
                                                {
                                                    if (IsRejectedPin(line, _smartCardPin))
                                                    {
                                                        // Raised as an incorrect-PIN PKCS#11 error, so the
                                                        // catch below treats it like a refusal from the
                                                        // token: the reader is disposed during unwinding,
                                                        // the file is rewritten with a fresh salt for the
                                                        // same PIN and the error reaches the caller.
                                                        throw new Pkcs11Exception("Login", CKR.CKR_PIN_INCORRECT);
                                                    }
                                                    else
                                                    {
                                                        // A different PIN clears the record; the reader is
                                                        // closed first so the file can be deleted, and if
                                                        // this PIN is wrong too the catch records it
                                                        // instead.
                                                        lines.Close();
                                                        File.Delete(localFile);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Logs in as normal user; any failure here ends the method for
                                    // the caller, because bMatched is already set.
                                    session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, _smartCardPin);
                                }
                                catch (Pkcs11Exception ex)
                                {
                                    // Only an incorrect-PIN result is recorded; other PKCS#11
                                    // results, such as a locked PIN, write nothing.
                                    if (ex.RV == Net.Pkcs11Interop.Common.CKR.CKR_PIN_INCORRECT)
                                    {
                                        // File.CreateText replaces any earlier content, so the
                                        // file holds one line: salt and PBKDF2 hash of this PIN,
                                        // or an empty line for a null or empty PIN.
                                        StreamWriter sw = File.CreateText(localFile);
                                        sw.WriteLine(ProtectRejectedPin(_smartCardPin));
                                        sw.Close();
                                    }
                                    // Rethrown unchanged; the outer catch rethrows it again
                                    // because bMatched is true.
                                    throw;
                                }
                                // Search template: certificate objects of type X.509 only, so
                                // other certificate types and all key objects are left out.
                                List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                                objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                                // Find all certificates that matches attributes defined in cert 
                                foreach (ObjectHandle certificateHandle in session.FindAllObjects(objectAttributes))
                                {
                                    // Only CKA_VALUE, the DER encoding, is requested, so index 0
                                    // below is that attribute.
                                    List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                                    CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                                    // Get byte[] value from certificateHandle 
                                    byte[] CertificateByteArray = session.GetAttributeValue(certificateHandle, CertToSelect)[0].GetValueAsByteArray();
                                    
                                    // Each DER value becomes an X509Certificate2 in the order the
                                    // token returns the objects; a value that cannot be parsed
                                    // throws and, since bMatched is set, reaches the caller.
                                    certificateCollection.Add(new X509Certificate2(CertificateByteArray)); 
                                } 
                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Reached only after the matching token was read, so at most one token is
                        // used; non-matching slots never get here because of continue.
                        break;
                    }
                    catch (Exception)
                    {
                        // Errors on other slots are swallowed so the search goes on to the next
                        // token. An error on the matching token, an incorrect PIN among them, is
                        // rethrown so the caller sees it and no further logins are tried.
                        if (bMatched)
                            throw;
                    }
                }
            }

            return certificateCollection;
        }

        public X509Certificate2Collection GetCertificatesFromSmartCardWithoutPinCheck()
        {

            // Same result as GetCertificatesFromSmartCard but without the rejected-PIN file and
            // without skipping tokens: a slot is chosen first and the stored PIN is always sent.
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection();


            using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
            {
                // Check if PKCS#11 slots are present 
                if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                    throw new CryptographicException("PKCS#11 smart card is not present.");

                // Get list of slots with inserted tokens 
                List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);

                // Falls back to the first slot with a token when no serial matches, so a wrong or
                // null serial still reads some token rather than returning empty.
                Slot slot = slots[0];
                //if token is specified
                foreach (Slot candidate in slots)
                {
                    // Token info is read here without a session, and any error in this loop
                    // reaches the caller.
                    TokenInfo TokInfo = candidate.GetTokenInfo();
                    if (TokInfo.SerialNumber == _smartCardSN)
                    {
                        slot = candidate;
                        break;
                    }
                }
                    // Open PKCS#11 session 
                using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                {
                    // The PIN goes straight to the token; a refusal throws a Pkcs11Exception to
                    // the caller and nothing is recorded.
                    session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, _smartCardPin);


                    List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                    objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                    objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                    // Find all certificates that matches attributes defined in cert 
                    foreach (ObjectHandle certificateHandle in session.FindAllObjects(objectAttributes))
                    {
                        List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                        CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                        // Get byte[] value from certificateHandle 
                        byte[] CertificateByteArray = session.GetAttributeValue(certificateHandle, CertToSelect)[0].GetValueAsByteArray();

                        certificateCollection.Add(new X509Certificate2(CertificateByteArray));
                    }
                }
            }

            return certificateCollection;
        }
        /// <summary>
        /// Signs with the key of PKCS11SignatureCertificate on the token with the stored serial, or
        /// on the first token if none has it, without consulting the rejected-PIN file; every
        /// failure, the not-found case included, leaves as a plain Exception with a prefixed
        /// message.
        /// </summary>
        public byte[] ApplySignatureWithoutPinCheck(byte[] dataToSign, Oid oid)
        {
            try
            {
                using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
                {
                    // Check if PKCS#11 slots are present 
                    if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                        throw new CryptographicException("PKCS#11 smart card is not present.");

                    // Get list of slots with inserted tokens 
                    List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);

                    // Same slot choice as GetCertificatesFromSmartCardWithoutPinCheck: first
                    // serial match, else slots[0].
                    Slot slot = slots[0];
                    //if token is specified
                    foreach (Slot candidate in slots)
                    {
                        if (candidate.GetTokenInfo().SerialNumber == _smartCardSN)
                        {
                            slot = candidate;
                            break;
                        }
                    }
                    // Open PKCS#11 session 
                    using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                    {
                        // A refused PIN fails here and comes out wrapped by the outer catch.
                        session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, _smartCardPin);

                        List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                        objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                        objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                        // Find all certificates that matches attributes defined in cert 
                        List<ObjectHandle> NewCerts = session.FindAllObjects(objectAttributes);
                        // Hex form of the matching certificate's CKA_ID; stays null when no
                        // certificate on the token has the thumbprint of
                        // PKCS11SignatureCertificate.
                        string privateKeyID = null;
                        foreach (ObjectHandle certificateHandle in NewCerts)
                        {
                            List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                            CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);
                            // CKA_VALUE is requested before CKA_ID, so Attr[0] is the DER
                            // certificate and Attr[1] its ID.
                            CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_ID);
                            // Get byte[] value from certificateHandle 
                            List<ObjectAttribute> Attr = session.GetAttributeValue(certificateHandle, CertToSelect);
                            // The thumbprint comparison on the next line parses each token
                            // certificate in turn and stops at the first one equal to
                            // PKCS11SignatureCertificate.
                            byte[] CertificateByteArray = Attr[0].GetValueAsByteArray();
                            //if signing cert is used for signature, find private key that corresponds to it
                            if (PKCS11SignatureCertificate.Thumbprint == (new X509Certificate2(CertificateByteArray)).Thumbprint)
                            {
                                // Get certificate's ID (needed for finding corresponding private key)
                                privateKeyID = ConvertUtils.BytesToHexString(Attr[1].GetValueAsByteArray());
                                break;
                            }
                        }
                        // Key and certificate are paired only through equal CKA_ID values, e.g. a
                        // certificate with CKA_ID bytes 01 02 pairs with the private key whose
                        // CKA_ID is also 01 02.
                        List<ObjectAttribute> keyAttributes = new List<ObjectAttribute>();
                        keyAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                        List<Net.Pkcs11Interop.Common.CKA> KeyIDToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                        KeyIDToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_ID);
                        // Look for the private key that corresponds to the certificate
                        foreach (ObjectHandle pkobj in session.FindAllObjects(keyAttributes))
                        {
                            // The first private key with the same ID signs; later keys with that
                            // ID are never tried.
                            if (ConvertUtils.BytesToHexString(session.GetAttributeValue(pkobj, KeyIDToSelect)[0].GetValueAsByteArray()) == privateKeyID)
                            {
                                // Hash file and create data for signing
                                byte[] digest = ComputeDigest(dataToSign, oid.Value);
                                // The data is hashed on the host with the algorithm named by the
                                // OID, then wrapped in a DER DigestInfo carrying the same OID;
                                // ComputeDigest recognizes four OIDs.
                                byte[] digestInfo = CreateDigestInfo(digest, oid.Value);

                                // Create mehanism without diggest, because we computed digest prior to singing
                                Net.Pkcs11Interop.HighLevelAPI.Mechanism mechanism = new Net.Pkcs11Interop.HighLevelAPI.Mechanism(Net.Pkcs11Interop.Common.CKM.CKM_RSA_PKCS);
                                // CKM_RSA_PKCS applies only PKCS#1 v1.5 padding and the RSA
                                // operation to the supplied bytes, so the DigestInfo built here is
                                // exactly what gets signed; returning disposes the session and the
                                // module.
                                return session.Sign(mechanism, pkobj, digestInfo);
                            }
                        }
                    }
                }
                // Reached when no private key ID matched, including when no certificate had the
                // wanted thumbprint.
                throw new Exception("Private key was not found.");
            }
            catch (Exception ex)
            {
                // Wraps every error, this one too, so callers see messages such as "PKCS#11
                // signature cannot be performed: Private key was not found."; the original
                // exception is not kept as InnerException.
                throw new Exception("PKCS#11 signature cannot be performed: " + ex.Message);
            }
        }
        /// <summary>
        /// Stores the path before trying it, so the instance keeps the new path even when loading
        /// fails or no token is present; the method returns true or throws and never returns false.
        /// </summary>
        public bool CheckPkcs11LibraryPath(string libPath)
        {
            _pkcs11LibraryPath = libPath;
            // The module is loaded and unloaded at once; success shows only that it loads and sees
            // at least one token.
            using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
            {

                // Check if PKCS#11 slots are present 
                if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                    throw new CryptographicException("PKCS#11 smart card is not present.");
            }
            return true;
        }
        /// <summary>
        /// Reads smart cards from both supported PKCS#11 libraries and returns them in one list.
        /// </summary>
        /// <returns>Smart cards found with either library</returns>
        public static List<SmartCard> GetCards()
        {
            // List of cards
            List<SmartCard> cards = new List<SmartCard>();
            // Each library is queried in its own try block, so a failure with one still lets the
            // other's cards be listed; the errors themselves are dropped.
            try
            {
                // First fixed library path; GetSmartCards marks cards found through this exact
                // string with CardType 1.
                String libpath = "c:\\Windows\\System32\\asepkcs.dll";
                ExternalSignature signature = new ExternalSignature(libpath);
                // The path is passed again because GetSmartCards loads the module from its
                // parameter, not from the field.
                cards = signature.GetSmartCards(libpath);
            }
            catch (Exception)
            {

            }
            List<SmartCard> secondCards = new List<SmartCard>();
            try
            {
                // Second fixed library path; its cards get CardType 2.
                String libpath = "c:\\Windows\\System32\\eTPKCS11.dll";
                ExternalSignature signature = new ExternalSignature(libpath);
                secondCards = signature.GetSmartCards(libpath);
            }
            catch (Exception)
            {

            }
            // Cards from the first library come first; if both fail the result is an empty list,
            // never null.
            if (secondCards.Count > 0 )
            {
                cards.AddRange(secondCards);
            }
            return cards;
        }
        /// <summary>
        /// Reads token and certificate data of all inserted smart cards through the given PKCS#11 library.
        /// </summary>
        /// <returns>Smart cards with inserted token that hold certificates</returns>
        public List<SmartCard> GetSmartCards( string pkcs11LibraryPath)
        {
            // List of cards
            List<SmartCard> cards = new List<SmartCard>();
            // List of certificates
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection();

            // Loads the module named by the parameter, not _pkcs11LibraryPath; no slot with a
            // token gives an empty list rather than an exception.
            using (Pkcs11 pkcs11 = new Pkcs11(pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
            {
                // Check if PKCS#11 slots are present 
                if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                    // Return empry list
                    return cards;

                // Get list of slots with inserted tokens 
                List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);

                //if token is specified
                foreach (Slot slot in slots)
                {
                    // A new card per slot; it is added only when the session opened and the token
                    // showed at least one X.509 certificate.
                    SmartCard card = new SmartCard();
                    // Each token is judged by its own certificates.
                    certificateCollection.Clear();
                    // Any error on a slot, such as a session that cannot open or a certificate
                    // that does not parse, drops that slot's card and moves on.
                    try
                    {
                        // Open PKCS#11 session 
                        using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                        {
                            // No login is made, so only objects the token shows without a PIN are
                            // found.
                            TokenInfo TokInfo = slot.GetTokenInfo();

                            card.ManufacturerID = TokInfo.ManufacturerId;
                            card.Model = TokInfo.Model;
                            card.TokenLabel = TokInfo.Label;
                            card.TokenSerial = TokInfo.SerialNumber;
                            // SlotDescription holds the slot ID as text.
                            card.SlotDescription = TokInfo.SlotId.ToString();
                            // Exact, case-sensitive string comparison: only the literal path used
                            // by GetCards gives type 1; any other spelling of that path, or any
                            // other library, gives 2.
                            if( pkcs11LibraryPath == "c:\\Windows\\System32\\asepkcs.dll")
                            {
                                card.CardType = "1";
                            }
                            else
                            {
                                card.CardType = "2";
                            }


                            List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                            objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                            objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));

                            // Find all certificates that matches attributes defined in cert 
                            foreach (ObjectHandle certificateHandle in session.FindAllObjects(objectAttributes))
                            {
                                List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();

                                CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                                // Get byte[] value from certificateHandle 
                                byte[] CertificateByteArray = session.GetAttributeValue(certificateHandle, CertToSelect)[0].GetValueAsByteArray();


                                // to get a certificate from byte array data
                                X509Certificate2 CertFromData = new X509Certificate2(CertificateByteArray);

                                // Every certificate on the token overwrites these fields, so a
                                // card with several certificates keeps the values of the last one
                                // returned.
                                card.SerialNumber = CertFromData.SerialNumber;
                                card.IssuerName = CertFromData.IssuerName.Name;
                                card.ValidFrom = CertFromData.NotBefore.ToString();
                                card.ValidTo = CertFromData.NotAfter.ToString();

                                // X509Name parses the issuer DN string; GetValueList returns every
                                // value of an attribute and FirstOrDefault keeps the first, or
                                // null.
                                X509Name issuer = new X509Name(CertFromData.Issuer);
                                card.IssuerOrganization = issuer.GetValueList(X509Name.O).OfType<string>().FirstOrDefault();
                                // Replaces the IssuerName set above with the issuer's
                                // first CN, or null when there is none.
                                card.IssuerName = issuer.GetValueList(X509Name.CN).OfType<string>().FirstOrDefault();
                                // Subject from certificate
                                var split = CertFromData.Subject.Split(',');

                                // Split it by '='
                                foreach (String item in split)
                                {
                                    // The subject is split on ',' then on '=', e.g. "CN=A B, O=C"
                                    // gives SubjectName "A B" and SubjectOrganization "C"; keys
                                    // are trimmed, values are used as they stand, and a later CN
                                    // or O replaces an earlier one.
                                    var kvp = item.Split('=');

                                    // Add 
                                    if (kvp[0].Trim() == "CN")
                                    {
                                        card.SubjectName = kvp[1];
                                    }
                                    else if (kvp[0].Trim() == "O")
                                    {
                                        card.SubjectOrganization = kvp[1];
                                    }
                                }
                                // The collection is only counted, to tell tokens with certificates
                                // from those without; it is cleared before each slot.
                                certificateCollection.Add(new X509Certificate2(CertificateByteArray));
                            }
                            // A token that holds no certificate is left out.
                            if (certificateCollection.Count == 0) continue;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // Reached only when neither the catch nor the no-certificate continue ran.
                    cards.Add(card);
                }
            }

            return cards;
        }
        /// <summary>
        /// Compares serial numbers from smart card from PIN and smart card where certificate is.
        /// They have to be the same.
        /// </summary>
        /// <param name="sPin">Smart card pin</param>
        /// <param name="sCert">Smart card certificate</param>
        /// <returns>Serial number of the token</returns>
        public string GetSerialNumber(string sPin, string sCert = "")
        {
            
            // Result when no certificate is asked for: the serial of the last token that accepted
            // the PIN, or empty when none did.
            string myReturn = "";
            // List of certificates
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection();

            // Load Pkkcs11 from library
            using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
            {
                // Check if PKCS#11 slots are present 
                if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                    throw new CryptographicException("PKCS#11 smart card is not present.");

                // Get list of slots with inserted tokens 
                List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);

                //if token is specified
                foreach (Slot slot in slots)
                {
                    // Every token is tried with the same PIN and any error, a wrong PIN among
                    // them, is swallowed so the next slot is tried; each attempt still reaches its
                    // token.
                    try
                    {
                        // Open PKCS#11 session 
                        using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                        {
                            session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, sPin);
                            // Token info is read only after a successful login, so myReturn
                            // changes only for tokens that accepted the PIN.
                            TokenInfo TokInfo = slot.GetTokenInfo();

                            myReturn = TokInfo.SerialNumber;
                            // With sCert given, the token's first certificate decides: the
                            // subject's DNS name from GetNameInfo must equal sCert exactly.
                            if (sCert.Length > 0)
                            {
                                List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                                objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));

                                certificateCollection.Clear();
                                foreach (ObjectHandle certificateHandle in session.FindAllObjects(objectAttributes))
                                {
                                    List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();

                                    CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                                    // Get byte[] value from certificateHandle 
                                    byte[] CertificateByteArray = session.GetAttributeValue(certificateHandle, CertToSelect)[0].GetValueAsByteArray();

                                    certificateCollection.Add(new X509Certificate2(CertificateByteArray));
                                }
                                // certificateCollection holds this token's certificates only, so
                                // [0] is the first certificate of this token.
                                if (certificateCollection.Count == 0) continue;
                                if (sCert.Length == 0 || certificateCollection[0].GetNameInfo(X509NameType.DnsName, false) == sCert)
                                {
                                    // Returns at the first token whose first certificate matches;
                                    // later tokens are not tried.
                                    return TokInfo.SerialNumber;
                                }
                            }
                        }
                        
                    }
                    catch (Exception)
                    {

                    }
                }
                // When a certificate name was asked for and no token matched, the result is empty
                // even though myReturn may hold a serial.
                if (sCert.Length > 0)
                {
                    return "";
                }
            }
            return myReturn;
        }
        /// <summary>
        /// Same signing steps as ApplySignatureWithoutPinCheck, but only on the token whose serial
        /// equals the stored one and guarded by the rejected-PIN file; if no token has that serial
        /// the method ends with "Private key was not found."
        /// </summary>
        public byte[] ApplySignature(byte[] dataToSign, Oid oid)
        {
            try
            {
                using (Pkcs11 pkcs11 = new Pkcs11(_pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
                {
                    // Check if PKCS#11 slots are present 
                    if (pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent).Count == 0)
                        throw new CryptographicException("PKCS#11 smart card is not present.");

                    // Get list of slots with inserted tokens 
                    List<Slot> slots = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent);
                    bool bMatched = false;
                    //if token is specified
                    foreach (Slot slot in slots)
                    {
                        try
                        {
                            // Open PKCS#11 session 
                            using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                            {
                                TokenInfo TokInfo = slot.GetTokenInfo();
                                //I check if token is the one we need
                                if (_smartCardSN == TokInfo.SerialNumber)
                                {
                                    bMatched = true;
                                    string exeFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                                    // Name of file recording the last rejected PIN
                                    string fileName = _smartCardSN + ".txt";
                                    // Get exsisting file's full path
                                    string localFile = Path.Combine(exeFolder, fileName);
                                    try
                                    {
                                        if (File.Exists(localFile) == true)
                                        {
                                            using (StreamReader lines = new StreamReader(localFile))
                                            {
                                                string line = lines.ReadLine();
                                                if (line != null)
                                                {
                                                    if (line.Length > 0)
                                                    {
                                                        if (IsRejectedPin(line, _smartCardPin))
                                                        {
                                                            // Unlike GetCertificatesFromSmartCard this is a
                                                            // plain Exception, so the catch below does not treat
                                                            // it as an incorrect-PIN result: the file is left as
                                                            // it is and the message is rethrown, then prefixed
                                                            // by the outer catch.
                                                            throw new Exception("The card cannot be accessed because the wrong PIN was presented");
                                                        }
                                                            
                                                        else
                                                        {
                                                            // As in GetCertificatesFromSmartCard, a different
                                                            // PIN deletes the record before the login is tried.
                                                            lines.Close();
                                                            File.Delete(localFile);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, _smartCardPin);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The card cannot be accessed because the wrong PIN was presented
                                        if (ex is Pkcs11Exception && ((Pkcs11Exception)ex).RV == CKR.CKR_PIN_INCORRECT)
                                        {
                                            // A refusal from the token is recorded as salt and
                                            // hash of this PIN, then reported with the same
                                            // message as a refusal found in the file, so callers
                                            // cannot tell the two apart.
                                            StreamWriter sw = File.CreateText(localFile);
                                            sw.WriteLine(ProtectRejectedPin(_smartCardPin));
                                            sw.Close();
                                            throw new Exception("The card cannot be accessed because the wrong PIN was presented");
                                        }
                                        // Any other failure of the check or the login stops the
                                        // signing too.
                                        throw;
                                    }

                                    List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>();
                                    objectAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                                    objectAttributes.Add(new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                                    // Find all certificates that matches attributes defined in cert 
                                    List<ObjectHandle> NewCerts = session.FindAllObjects(objectAttributes);
                                    // Null until a certificate with the thumbprint of
                                    // PKCS11SignatureCertificate is found on this token.
                                    string privateKeyID = null;
                                    foreach (ObjectHandle certificateHandle in NewCerts)
                                    {
                                        List<Net.Pkcs11Interop.Common.CKA> CertToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                                        CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);
                                        CertToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_ID);
                                        // Get byte[] value from certificateHandle 
                                        List<ObjectAttribute> Attr = session.GetAttributeValue(certificateHandle, CertToSelect);
                                        // Attr[0] is CKA_VALUE and Attr[1] is CKA_ID, in the order
                                        // requested above.
                                        byte[] CertificateByteArray = Attr[0].GetValueAsByteArray();
                                        //if signing cert is used for signature, find private key that corresponds to it
                                        if (PKCS11SignatureCertificate.Thumbprint == (new X509Certificate2(CertificateByteArray)).Thumbprint)
                                        {
                                            // Get certificate's ID (needed for finding corresponding private key)
                                            privateKeyID = ConvertUtils.BytesToHexString(Attr[1].GetValueAsByteArray());
                                            break;
                                        }
                                    }
                                    List<ObjectAttribute> keyAttributes = new List<ObjectAttribute>();
                                    keyAttributes.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                                    List<Net.Pkcs11Interop.Common.CKA> KeyIDToSelect = new List<Net.Pkcs11Interop.Common.CKA>();
                                    KeyIDToSelect.Add(Net.Pkcs11Interop.Common.CKA.CKA_ID);
                                    // Check if for pk that corresponds to the pkc?
                                    foreach (ObjectHandle pkobj in session.FindAllObjects(keyAttributes))
                                    {
                                        // Keys are matched to the certificate by equal CKA_ID in
                                        // hex; the first such key signs.
                                        if (ConvertUtils.BytesToHexString(session.GetAttributeValue(pkobj, KeyIDToSelect)[0].GetValueAsByteArray()) == privateKeyID)
                                        {
                                            // Hash file and create data for signing
                                            byte[] digest = ComputeDigest(dataToSign, oid.Value);
                                            // With oid 2.16.840.1.101.3.4.2.1, for example, the
                                            // digest is the 32-byte SHA-256 hash and the
                                            // DigestInfo wraps those bytes with the same OID.
                                            byte[] digestInfo = CreateDigestInfo(digest, oid.Value);

                                            // Create mehanism without diggest, because we computed digest prior to singing
                                            // Mehanisms are values defined in PKCS11 standard - specify how will the key that the PKCS11 provides be used?
                                            Net.Pkcs11Interop.HighLevelAPI.Mechanism mechanism = new Net.Pkcs11Interop.HighLevelAPI.Mechanism(Net.Pkcs11Interop.Common.CKM.CKM_RSA_PKCS);
                                            return session.Sign(mechanism, pkobj, digestInfo);
                                        }
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            // Reached only for the matching token when no key matched, so the
                            // method ends at "Private key was not found."
                            break;
                        }
                        catch (Exception)
                        {
                            // Errors on other slots are swallowed so the search goes on; an error
                            // on the matching token is the real cause and reaches the caller.
                            if (bMatched)
                                throw;
                        }
                    }
                }
                throw new Exception("Private key was not found.");
            }
            catch (Exception ex)
            {
                // Every error leaves as a plain Exception with this prefix, e.g. "PKCS#11
                // signature cannot be performed: The card cannot be accessed because the wrong PIN
                // was presented".
                throw new Exception("PKCS#11 signature cannot be performed: " + ex.Message);
            }
        }
        /// <summary>
        /// Picks the hash class by exact OID string: the four OIDs below map to SHA-1, SHA-256,
        /// SHA-384 and SHA-512, and the hash of the whole message is returned.
        /// </summary>
        private byte[] ComputeDigest(byte[] message, string hashOid)
        {
            try
            {
                HashAlgorithm hashAlgorithm = null;
                if (hashOid == "1.3.14.3.2.26") { hashAlgorithm = new SHA1Managed(); }
                if (hashOid == "2.16.840.1.101.3.4.2.1") { hashAlgorithm = new SHA256Managed(); }
                if (hashOid == "2.16.840.1.101.3.4.2.2") { hashAlgorithm = new SHA384Managed(); }
                if (hashOid == "2.16.840.1.101.3.4.2.3") { hashAlgorithm = new SHA512Managed(); }
                return hashAlgorithm.ComputeHash(message);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Builds the DER SEQUENCE of an AlgorithmIdentifier made from the hash OID alone and an
        /// OCTET STRING holding the hash, the bytes that CKM_RSA_PKCS then pads and signs.
        /// </summary>
        private byte[] CreateDigestInfo(byte[] hash, string hashOid)
        {
            DigestInfo myDigestInfo = new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(hashOid)), hash);
            return myDigestInfo.GetDerEncoded();
        }
        /// <summary>
        /// Turns a PIN into the line stored in the rejected-PIN file: a fresh random 16-byte salt
        /// and the 32-byte PBKDF2 result, each in Base64, joined by ':', which is 24 + 1 + 44 = 69
        /// characters; a null or empty PIN gives an empty string, which the readers ignore.
        /// </summary>
        private static string ProtectRejectedPin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return "";
            // A new salt per write means the same PIN gives a different line each time, so
            // IsRejectedPin rederives the hash with the stored salt rather than comparing lines.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(DerivePinHash(pin, salt));
        }
        /// <summary>
        /// PBKDF2 with HMAC-SHA256, 10000 iterations and 32 output bytes; the same PIN and salt
        /// always give the same bytes, which lets a stored line be checked later.
        /// </summary>
        private static byte[] DerivePinHash(string pin, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(pin, salt, 10000, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(32);
            }
        }
        /// <summary>
        /// Tells whether pin is the one recorded in line; a null or empty pin never matches, so an
        /// unset PIN is never blocked by the file.
        /// </summary>
        private static bool IsRejectedPin(string line, string pin)
        {
            if (string.IsNullOrEmpty(pin)) return false;
            // A line equal to the PIN text itself also counts as a match.
            if (line == pin) return true;
            int sep = line.IndexOf(':');
            // No ':' or a ':' at the start means the line is not salt:hash and does not match; the
            // same holds for Base64 that fails to decode.
            if (sep <= 0) return false;
            byte[] salt;
            byte[] expected;
            try
            {
                salt = Convert.FromBase64String(line.Substring(0, sep));
                expected = Convert.FromBase64String(line.Substring(sep + 1));
            }
            catch (FormatException)
            {
                return false;
            }
            byte[] actual = DerivePinHash(pin, salt);
            // A hash of another length cannot match, and this check keeps the loop below within
            // the bounds of expected.
            if (actual.Length != expected.Length) return false;
            int diff = 0;
            // Every byte is compared and the differences are ORed together, so the loop does not
            // stop at the first mismatch; diff stays 0 only when all 32 bytes agree.
            for (int i = 0; i < actual.Length; i++)
            {
                diff |= actual[i] ^ expected[i];
            }
            return diff == 0;
        }
    }
}
