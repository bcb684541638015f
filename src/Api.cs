/*
 * Talks to the KSeF REST API through HttpWebRequest. Requests go through Send, mostly by way of
 * Call, which serializes the body as camel-case JSON and parses the JSON answer. Authentication
 * starts with a challenge, proves the caller either by an RSA-OAEP-encrypted KSeF token or by a
 * XAdES-signed XML request, polls the status and then redeems an access token and a refresh token;
 * AccessToken renews the access token on expiry. Opening an online or batch session makes a fresh
 * AES-256 key, which is sent encrypted under a KSeF public key and kept on this instance for the
 * invoices or parts it later encrypts. So session calls need a prior authentication and a session
 * opened by the same instance, while the QR links are built locally.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
using WeldeRia.MK.KSeF.Exceptions;
using WeldeRia.MK.KSeF.Interfaces.V2;
using WeldeRia.MK.KSeF.Model.V2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace WeldeRia.MK.KSeF.V2
{
    /// <summary>
    /// Client of the KSeF API 2.0 behind the entry points. One instance serves one environment and
    /// one taxpayer, and holds the tokens of its authentication and the keys of the sessions it
    /// opened. The environment variable KSEF_API_URL, when set, replaces the API base URL.
    /// </summary>
    public class Api : IAuth, IOnlineSession, ISession, IInvoices, IQrCodes, IBatchSession
    {
        /// <summary>
        /// Shared by Call and Parse for request bodies and responses alike. Camel case turns
        /// SystemCode into systemCode, and null properties are left out of the request instead of
        /// being sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            // Dates stay the strings KSeF sent, so the readers can cut them to yyyy-MM-dd.
            DateParseHandling = DateParseHandling.None,
        };

        /// <summary>
        /// Send prefixes this to relative paths only; absolute URLs, such as the batch upload URLs,
        /// bypass it.
        /// </summary>
        private readonly string apiUrl;
        /// <summary>
        /// Base of the QR verification links, which KSEF_API_URL does not change.
        /// </summary>
        private readonly string qrUrl;
        /// <summary>
        /// Taxpayer identifier placed in both QR links; the authentication methods use their own
        /// identifier argument instead.
        /// </summary>
        private readonly string nip;
        /// <summary>
        /// Held only between the start of an authentication and the redeeming of its tokens;
        /// Authenticate clears it after a successful redeem.
        /// </summary>
        private string? authenticationToken;
        private string? accessToken;
        private string? refreshToken;
        /// <summary>
        /// Both expiry times are in UTC and are compared with DateTime.UtcNow in AccessToken.
        /// </summary>
        private DateTime accessTokenValidUntil;
        private DateTime refreshTokenValidUntil;
        /// <summary>
        /// AES keys of the online sessions opened here, by reference number: OpenOnlineSession adds
        /// one, a successful CloseOnlineSession removes it, and SendOnlineSessionInvoice throws
        /// KeyNotFoundException for any other session.
        /// </summary>
        private readonly Dictionary<string, Aes> sessionKeys = new Dictionary<string, Aes>();
        /// <summary>
        /// Only one batch session is held at a time; each successful OpenBatchSession replaces both
        /// fields.
        /// </summary>
        private JArray? batchUploadRequests;
        private byte[][]? batchParts;

        /// <summary>
        /// Writes each request and response to System.Diagnostics.Trace.
        /// </summary>
        public bool Diagnostics { get; set; }

        /// <summary>
        /// Sends the requests through the system proxy with the user's default credentials.
        /// </summary>
        public bool ForceProxy { get; set; }


        public Api(string environment, string identifier)
        {
            string infix = environment.ToUpperInvariant() switch
            {
                "TEST" => "-test",
                "DEMO" => "-demo",
                "PROD" => "",
                _ => throw new ArgumentException("Nieznane środowisko: " + environment),
            };
            // The paths passed to Send begin with "/", so the variable's value is joined to them
            // as it stands.
            apiUrl = Environment.GetEnvironmentVariable("KSEF_API_URL") ?? $"https://api{infix}.ksef.mf.gov.pl/v2";
            qrUrl = $"https://qr{infix}.ksef.mf.gov.pl";
            nip = identifier;
        }


        /// <summary>
        /// The token is joined to the challenge's timestampMs as "token|timestamp", for example
        /// "abc|1234", and encrypted with RSA-OAEP under the KsefTokenEncryption key. The challenge
        /// string goes back with it, and Authenticate then follows the started authentication to
        /// its end.
        /// </summary>
        public bool KsefTokenAuth(string identifier, string token)
        {
            JObject challenge = Call<JObject>("POST", "/auth/challenge");
            byte[] encryptedToken = Encrypt(PublicKey("KsefTokenEncryption"), Encoding.UTF8.GetBytes(token + "|" + (long)challenge["timestampMs"]!));
            return Authenticate(Call<JObject>("POST", "/auth/ksef-token", new
            {
                challenge = (string?)challenge["challenge"],
                contextIdentifier = new { type = "Nip", value = identifier },
                encryptedToken = Convert.ToBase64String(encryptedToken),
            }));
        }


        /// <summary>
        /// Needs a certificate carrying an RSA private key; when GetRSAPrivateKey finds none,
        /// NotImplementedException is thrown before any request is made.
        /// </summary>
        public bool XadesAuth(string identifier, X509Certificate2? certificate)
        {
            return XadesAuth(identifier, certificate!, certificate!.GetRSAPrivateKey() ?? throw new NotImplementedException());
        }


        /// <summary>
        /// The certificate is loaded from its PEM file, and the password-protected PKCS#8 key is
        /// decrypted by ReadKey and converted from BouncyCastle parameters into a .NET RSA key.
        /// </summary>
        public bool XadesAuth(string identifier, string certPemPath, string encryptedKeyPemPath, string keyPassword)
        {
            RSA key = RSA.Create();
            key.ImportParameters(DotNetUtilities.ToRSAParameters(ReadKey(encryptedKeyPemPath, keyPassword)));
            return XadesAuth(identifier, new X509Certificate2(certPemPath), key);
        }


        /// <summary>
        /// Signs the AuthTokenRequest for a new challenge as XAdES-BES and authenticates with it.
        /// </summary>
        private bool XadesAuth(string identifier, X509Certificate2 certificate, RSA key)
        {
            JObject challenge = Call<JObject>("POST", "/auth/challenge");
            // PreserveWhitespace keeps the text exactly as loaded, so the digests computed here
            // match the XML that is sent.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<AuthTokenRequest xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\">"
                + $"<Challenge>{challenge["challenge"]}</Challenge>"
                + $"<ContextIdentifier><Nip>{SecurityElement.Escape(identifier)}</Nip></ContextIdentifier>"
                + "<SubjectIdentifierType>certificateSubject</SubjectIdentifierType></AuthTokenRequest>");

            // The XAdES SignedSignatureProperties bind the signature to the certificate: the UTC
            // signing time, the SHA-256 of the certificate's DER bytes as Base64, its issuer name,
            // and its serial number. SerialNumber is a hex string, which BouncyCastle's BigInteger
            // reads in radix 16 and prints in decimal, so "0A" becomes 10. Target points at the
            // Signature.Id that is set below.
            XmlDocument properties = new XmlDocument { PreserveWhitespace = true };
            properties.LoadXml($"<xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Target=\"#Signature\">"
                + "<xades:SignedProperties Id=\"SignedProperties\"><xades:SignedSignatureProperties>"
                + $"<xades:SigningTime>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</xades:SigningTime>"
                + "<xades:SigningCertificate><xades:Cert><xades:CertDigest>"
                + $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/><ds:DigestValue>{Hash(certificate.RawData)}</ds:DigestValue>"
                + $"</xades:CertDigest><xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName>"
                + $"<ds:X509SerialNumber>{new BigInteger(certificate.SerialNumber, 16)}</ds:X509SerialNumber></xades:IssuerSerial>"
                + "</xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");

            // The first reference, "", covers the whole document, and its enveloped transform
            // leaves the signature element out of its own digest. The second reference covers
            // SignedProperties with the XAdES type, and it is resolved through
            // XadesSignedXml.GetIdElement. Both references use exclusive canonicalization and
            // SHA-256.
            SignedXml signedXml = new XadesSignedXml(document, properties) { SigningKey = key };
            signedXml.Signature.Id = "Signature";
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            reference = new Reference("#SignedProperties") { DigestMethod = SignedXml.XmlDsigSHA256Url, Type = "http://uri.etsi.org/01903#SignedProperties" };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            // Places the QualifyingProperties inside ds:Object, where the "#SignedProperties"
            // reference finds them.
            signedXml.AddObject(new DataObject { Data = properties.ChildNodes });
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            // The signature becomes the last child of AuthTokenRequest, which makes it enveloped.
            document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));

            // Send is used directly because the body is XML rather than JSON; the answer is still
            // JSON.
            return Authenticate(Parse<JObject>(Send("POST", "/auth/xades-signature", document.OuterXml, null, "application/xml")));
        }


        /// <summary>
        /// Finds the SignedProperties, which stand in the signature's own object, not in the
        /// signed document.
        /// </summary>
        private class XadesSignedXml : SignedXml
        {
            private readonly XmlDocument properties;

            public XadesSignedXml(XmlDocument document, XmlDocument properties) : base(document)
            {
                this.properties = properties;
            }

            /// <summary>
            /// The base lookup searches the signed document first; the properties document is
            /// searched only when nothing is found there.
            /// </summary>
            public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
            {
                return base.GetIdElement(document, idValue) ?? properties.SelectSingleNode($"//*[@Id='{idValue}']") as XmlElement;
            }
        }


        /// <summary>
        /// Follows a started authentication until KSeF ends it, then redeems its tokens. False when
        /// it ends in an error status.
        /// </summary>
        private bool Authenticate(JObject started)
        {
            authenticationToken = (string?)started["authenticationToken"]?["token"];
            // Polls at most 60 times with a one-second pause, which is about a minute. A status
            // code of 200 finishes, any code of 400 or above returns false, and any other code,
            // such as 100, keeps polling.
            for (int i = 0; i < 60; i++)
            {
                int code = (int)Call<JObject>("GET", "/auth/" + started["referenceNumber"], null, AuthenticationToken())["status"]!["code"]!;
                if (code >= 400)
                    return false;
                if (code == 200)
                {
                    // Redeeming needs the authentication token. After it, the token is cleared, so
                    // AuthenticationToken throws until the next authentication starts.
                    SetTokens(Call<JObject>("POST", "/auth/token/redeem", null, AuthenticationToken()));
                    authenticationToken = null;
                    return true;
                }
                Thread.Sleep(1000);
            }
            throw new TimeoutException("Uwierzytelnianie nie zakończyło się w oczekiwanym czasie");
        }


        private string AuthenticationToken()
        {
            return authenticationToken ?? throw new AuthenticationTokenRequiredException();
        }


        /// <summary>
        /// The access token for a call, refreshed first when it has expired.
        /// </summary>
        private string AccessToken()
        {
            if (accessToken == null)
                throw new AccessTokenRequiredException();
            if (DateTime.UtcNow >= accessTokenValidUntil)
            {
                // A refresh needs a refresh token that has not expired, and it sends that refresh
                // token as the bearer. If the answer holds only an accessToken, SetTokens keeps
                // the old refresh token.
                if (refreshToken == null || DateTime.UtcNow >= refreshTokenValidUntil)
                    throw new RefreshTokenRequiredException();
                SetTokens(Call<JObject>("POST", "/auth/token/refresh", null, refreshToken));
            }
            return accessToken;
        }


        /// <summary>
        /// Each token and its expiry are replaced only when the answer holds that token's object.
        /// validUntil is read with its offset and converted to UTC, so 12:00 at +02:00 is stored as
        /// 10:00.
        /// </summary>
        private void SetTokens(JObject tokens)
        {
            if (tokens["accessToken"] is JObject access)
            {
                accessToken = (string?)access["token"];
                accessTokenValidUntil = DateTimeOffset.Parse((string)access["validUntil"]!, CultureInfo.InvariantCulture).UtcDateTime;
            }
            if (tokens["refreshToken"] is JObject refresh)
            {
                refreshToken = (string?)refresh["token"];
                refreshTokenValidUntil = DateTimeOffset.Parse((string)refresh["validUntil"]!, CultureInfo.InvariantCulture).UtcDateTime;
            }
        }


        /// <summary>
        /// Tests only that an access token is held; an expired token still counts, since renewal
        /// happens in AccessToken.
        /// </summary>
        public bool IsAuthenticated()
        {
            return accessToken != null;
        }


        /// <summary>
        /// The tokens are cleared only after the DELETE succeeds; if Send throws, they stay.
        /// Session keys and batch state are not touched.
        /// </summary>
        public void TerminateAuthSession()
        {
            Send("DELETE", "/auth/sessions/current", null, AccessToken());
            accessToken = null;
            refreshToken = null;
        }


        public OpenOnlineSessionResponse? OpenOnlineSession(string systemCode, string schemaVersion)
        {
            // AccessToken runs first, so a missing or expired login fails before a key is made.
            string bearer = AccessToken();
            object encryption = NewEncryption(out Aes aes);
            OpenOnlineSessionResponse? response = Call<OpenOnlineSessionResponse>("POST", "/sessions/online", new { formCode = NewFormCode(systemCode, schemaVersion), encryption }, bearer);
            // The key is stored only when KSeF returns a reference number, because later calls
            // find it by that number.
            if (response?.ReferenceNumber != null)
                sessionKeys[response.ReferenceNumber] = aes;
            return response;
        }


        /// <summary>
        /// Sends an invoice encrypted with the key of a session opened by this instance.
        /// </summary>
        public SendInvoiceResponse? SendOnlineSessionInvoice(string sessionReferenceNumber, string invoice)
        {
            string bearer = AccessToken();
            // The sizes and hashes describe the UTF-8 bytes before and after encryption. AES-CBC
            // with PKCS7 padding rounds up to a whole 16-byte block, so a 1000-byte invoice is
            // sent as 1008 encrypted bytes.
            byte[] plain = Encoding.UTF8.GetBytes(invoice);
            byte[] encrypted = Encrypt(sessionKeys[sessionReferenceNumber], plain, 0, plain.Length);
            return Call<SendInvoiceResponse>("POST", $"/sessions/online/{sessionReferenceNumber}/invoices", new
            {
                invoiceHash = Hash(plain),
                invoiceSize = plain.Length,
                encryptedInvoiceHash = Hash(encrypted),
                encryptedInvoiceSize = encrypted.Length,
                encryptedInvoiceContent = Convert.ToBase64String(encrypted),
            }, bearer);
        }


        public void CloseOnlineSession(string sessionReferenceNumber)
        {
            // The key is removed only after the close request succeeds, so a failed close leaves
            // the session usable.
            Send("POST", $"/sessions/online/{sessionReferenceNumber}/close", null, AccessToken());
            sessionKeys.Remove(sessionReferenceNumber);
        }


        public SessionStatusResponse? GetSessionStatus(string sessionReferenceNumber)
        {
            return Call<SessionStatusResponse>("GET", "/sessions/" + sessionReferenceNumber, null, AccessToken());
        }


        /// <summary>
        /// The session's whole invoice list, page after page while KSeF gives a continuation token.
        /// </summary>
        public SessionInvoice[] GetSessionInvoices(string sessionReferenceNumber)
        {
            List<SessionInvoice> invoices = new List<SessionInvoice>();
            string? continuationToken = null;
            do
            {
                // The continuation token travels in the x-continuation-token header, not in the
                // query, and the first request has none. AccessToken is called on each page, so a
                // long listing can renew the token partway through.
                JObject page = Call<JObject>("GET", $"/sessions/{sessionReferenceNumber}/invoices?pageSize=1000", null, AccessToken(),
                    continuationToken == null ? null : new JObject { ["x-continuation-token"] = continuationToken });
                invoices.AddRange(page["invoices"]!.ToObject<SessionInvoice[]>()!);
                continuationToken = (string?)page["continuationToken"];
            }
            while (continuationToken != null);
            return invoices.ToArray();
        }


        public SessionInvoice? GetSessionInvoice(string sessionReferenceNumber, string invoiceReferenceNumber)
        {
            return Call<SessionInvoice>("GET", $"/sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}", null, AccessToken());
        }


        public string? GetUpo(string sessionReferenceNumber, string invoiceReferenceNumber)
        {
            // GetUpo and GetInvoice return the raw body through Send, unparsed, rather than
            // through Call.
            return Send("GET", $"/sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}/upo", null, AccessToken());
        }


        public string? GetInvoice(string ksefNumber)
        {
            return Send("GET", "/invoices/ksef/" + ksefNumber, null, AccessToken());
        }


        /// <summary>
        /// All the summaries that the query finds, page after page while KSeF has more.
        /// </summary>
        public InvoiceSummary[] QueryInvoicesMetadata(InvoiceQueryFilters invoiceQueryFilters)
        {
            List<InvoiceSummary> summaries = new List<InvoiceSummary>();
            // pageOffset counts pages, not records: the third request asks for pageOffset=2 with
            // pageSize=250. The loop ends only when hasMore is false.
            for (int pageOffset = 0; ; pageOffset++)
            {
                JObject page = Call<JObject>("POST", $"/invoices/query/metadata?pageOffset={pageOffset}&pageSize=250", invoiceQueryFilters, AccessToken());
                summaries.AddRange(page["invoices"]!.ToObject<InvoiceSummary[]>()!);
                if (!(bool)page["hasMore"]!)
                    return summaries.ToArray();
            }
        }


        /// <summary>
        /// KOD I: the link that verifies an invoice of this taxpayer by its issue date (yyyy-MM-dd)
        /// and its hash (Base64).
        /// </summary>
        public string BuildInvoiceVerificationUrl(string invoiceHash, string issueDate)
        {
            // Any other format than yyyy-MM-dd throws FormatException. The date is reordered to
            // day-month-year for the link, and the hash is recoded from standard Base64 to
            // Base64url.
            DateTime date = DateTime.ParseExact(issueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return $"{qrUrl}/invoice/{nip}/{date:dd-MM-yyyy}/{Base64Url(Convert.FromBase64String(invoiceHash))}";
        }


        /// <summary>
        /// KOD II: the link that verifies the certificate that issued an offline invoice, signed
        /// with RSA-PSS over the link without "https://".
        /// </summary>
        public string BuildCertificateVerificationUrl(string invoiceHash, string certPemPath, string encryptedKeyPemPath, string keyPassword)
        {
            // The taxpayer identifier fills both identifier segments, and the serial number is the
            // certificate's hex string. The PSS signature uses SHA-256 with a 32-byte salt.
            string url = $"{qrUrl}/certificate/Nip/{nip}/{nip}/{new X509Certificate2(certPemPath).SerialNumber}/{Base64Url(Convert.FromBase64String(invoiceHash))}";
            byte[] data = Encoding.UTF8.GetBytes(url.Substring("https://".Length));
            PssSigner signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
            signer.Init(true, ReadKey(encryptedKeyPemPath, keyPassword));
            signer.BlockUpdate(data, 0, data.Length);
            return url + "/" + Base64Url(signer.GenerateSignature());
        }


        /// <summary>
        /// Opens a batch session for the ZIP file and keeps its encrypted parts, with the requests
        /// that upload them, for UploadBatchSession.
        /// </summary>
        public string? OpenBatchSession(string systemCode, string schemaVersion, string zipFullName)
        {
            // The ZIP is read whole into memory and cut into 100,000,000-byte parts by ceiling
            // division, so 250,000,000 bytes give parts of 100, 100 and 50 million. Each part is
            // encrypted separately with the same key and IV.
            const int partSize = 100_000_000;
            string bearer = AccessToken();
            byte[] zip = File.ReadAllBytes(zipFullName);
            object encryption = NewEncryption(out Aes aes);
            byte[][] parts = Enumerable.Range(0, (zip.Length + partSize - 1) / partSize)
                .Select(i => Encrypt(aes, zip, i * partSize, Math.Min(partSize, zip.Length - i * partSize))).ToArray();
            // fileSize and fileHash of batchFile describe the unencrypted ZIP, while each part's
            // size and hash describe its encrypted bytes. The ordinal numbers start at 1.
            JObject response = Call<JObject>("POST", "/sessions/batch", new
            {
                formCode = NewFormCode(systemCode, schemaVersion),
                batchFile = new
                {
                    fileSize = zip.Length,
                    fileHash = Hash(zip),
                    fileParts = parts.Select((part, i) => new { ordinalNumber = i + 1, fileSize = part.Length, fileHash = Hash(part) }),
                },
                encryption,
            }, bearer);
            // Reached only when the open request succeeds; otherwise any earlier batch state stays
            // as it was.
            batchParts = parts;
            batchUploadRequests = (JArray?)response["partUploadRequests"];
            return (string?)response["referenceNumber"];
        }


        /// <summary>
        /// Uploads each part by the method, URL and headers that opening the session returned,
        /// without the access token.
        /// </summary>
        public void UploadBatchSession()
        {
            if (batchUploadRequests == null || batchParts == null)
                throw new InvalidOperationException("Brak otwartej sesji wsadowej");
            // Each request's 1-based ordinalNumber selects its part. The URL is absolute, so Send
            // leaves apiUrl out, and the headers are copied from KSeF's answer. The batch state is
            // not cleared afterwards, so another call uploads the same parts again.
            foreach (JToken request in batchUploadRequests)
                Send((string)request["method"]!, (string)request["url"]!, null, null, "application/octet-stream",
                    batchParts[(int)request["ordinalNumber"]! - 1], request["headers"] as JObject);
        }


        public void CloseBatchSession(string sessionReferenceNumber)
        {
            // Leaves batchParts and batchUploadRequests as they are.
            Send("POST", $"/sessions/batch/{sessionReferenceNumber}/close", null, AccessToken());
        }


        private static FormCode NewFormCode(string systemCode, string schemaVersion)
        {
            // Value is the system code up to its first space, so "FA (3)" gives "FA".
            return new FormCode { SystemCode = systemCode, SchemaVersion = schemaVersion, Value = systemCode.Split(' ')[0] };
        }


        /// <summary>
        /// A fresh AES-256 session key and IV, and the encryption object that hands the key to KSeF.
        /// </summary>
        private object NewEncryption(out Aes aes)
        {
            // KeySize is set before GenerateKey, so the key is 32 bytes long. Only the key is
            // RSA-encrypted; the IV is sent as plain Base64.
            aes = Aes.Create();
            aes.KeySize = 256;
            aes.GenerateKey();
            aes.GenerateIV();
            return new
            {
                encryptedSymmetricKey = Convert.ToBase64String(Encrypt(PublicKey("SymmetricKeyEncryption"), aes.Key)),
                initializationVector = Convert.ToBase64String(aes.IV),
            };
        }


        private AsymmetricKeyParameter PublicKey(string usage)
        {
            // Fetches the certificate list without a bearer on every call and takes the first
            // certificate whose usage list holds the usage; when none does, First throws
            // InvalidOperationException.
            JToken certificate = Call<JArray>("GET", "/security/public-key-certificates").First(c => c["usage"]!.Values<string>().Contains(usage));
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String((string)certificate["certificate"]!)).GetPublicKey();
        }


        private static byte[] Encrypt(AsymmetricKeyParameter key, byte[] data)
        {
            // Uses SHA-256 for both the OAEP hash and MGF1, with no label. ProcessBlock handles a
            // single block, so for a 2048-bit key the data may be at most 256 - 2*32 - 2 = 190
            // bytes, which the 32-byte AES key fits.
            OaepEncoding oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            oaep.Init(true, key);
            return oaep.ProcessBlock(data, 0, data.Length);
        }


        private static byte[] Encrypt(Aes aes, byte[] data, int offset, int count)
        {
            // A new encryptor starts from the IV each time, so each batch part is encrypted on its
            // own with its own padding.
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
                return encryptor.TransformFinalBlock(data, offset, count);
        }


        /// <summary>
        /// Reads an encrypted PKCS#8 PEM key. Only RSA keys are handled.
        /// </summary>
        private static RsaPrivateCrtKeyParameters ReadKey(string encryptedKeyPemPath, string keyPassword)
        {
            // Only the first PEM object in the file is read; a key that decrypts to anything but
            // RSA throws NotImplementedException.
            using (StreamReader reader = File.OpenText(encryptedKeyPemPath))
                return PrivateKeyFactory.DecryptKey(keyPassword.ToCharArray(), new PemReader(reader).ReadPemObject().Content) as RsaPrivateCrtKeyParameters
                    ?? throw new NotImplementedException();
        }


        private static string Hash(byte[] data)
        {
            // Returns SHA-256 as standard Base64, which is 44 characters with one trailing "=".
            using (SHA256 sha256 = SHA256.Create())
                return Convert.ToBase64String(sha256.ComputeHash(data));
        }


        private static string Base64Url(byte[] data)
        {
            // Converts Base64 into its URL form without padding: "+/8=" becomes "-_8", and a
            // 44-character hash becomes 43 characters.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }


        private T Call<T>(string method, string path, object? body = null, string? bearer = null, JObject? headers = null)
        {
            // Headers are passed by name, because Send's fifth positional parameter is the content
            // type.
            return Parse<T>(Send(method, path, body == null ? null : JsonConvert.SerializeObject(body, settings), bearer, headers: headers));
        }


        private static T Parse<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, settings)!;
        }


        /// <summary>
        /// One HTTP exchange. A 503 becomes KSeFUnavailableException, a KSeF error body
        /// KSeFException, a timeout TimeoutException; any other failure stays a WebException.
        /// </summary>
        private string Send(string method, string path, string? body, string? bearer, string contentType = "application/json", byte[]? data = null, JObject? headers = null)
        {
            // A path starting with "http" is used as the whole URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : apiUrl + path);
            request.Method = method;
            if (ForceProxy)
            {
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            if (bearer != null)
                request.Headers["Authorization"] = "Bearer " + bearer;
            foreach (KeyValuePair<string, JToken?> header in headers ?? new JObject())
                request.Headers[header.Key] = (string?)header.Value;
            if (Diagnostics)
                Trace.WriteLine($"{method} {request.RequestUri}\n{body}");
            // Raw data, when given, takes precedence over the text body; Diagnostics traces only
            // the text body.
            data ??= body == null ? null : Encoding.UTF8.GetBytes(body);
            if (data != null)
            {
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            else if (method != "GET")
                request.ContentLength = 0;

            try
            {
                // GetResponse throws WebException for a non-success status. The first filter below
                // handles failures that carry an HTTP response; the second handles timeouts, which
                // carry none.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Read(response);
            }
            catch (WebException exception) when (exception.Response is HttpWebResponse response)
            {
                // A 503 is turned into KSeFUnavailableException before its body is read.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    throw new KSeFUnavailableException(exception.Message);
                JToken? error = null;
                try
                {
                    // A body that is not JSON raises JsonException, which is ignored here. With no
                    // "exception" object, the original WebException is rethrown.
                    error = Parse<JObject>(Read(response))?["exception"];
                }
                catch (JsonException)
                {
                }
                if (error != null)
                {
                    Model.V2.Exception kSeFError = error.ToObject<Model.V2.Exception>()!;
                    // The message is the first detail's description, or the WebException's own
                    // message when there is none.
                    throw new KSeFException(kSeFError, kSeFError.ExceptionDetailList?.FirstOrDefault()?.ExceptionDescription ?? exception.Message);
                }
                throw;
            }
            catch (WebException exception) when (exception.Status == WebExceptionStatus.Timeout)
            {
                throw new TimeoutException(exception.Message, exception);
            }
        }


        /// <summary>
        /// Reads the body and leaves the response open, so that a WebException still gives its
        /// status.
        /// </summary>
        private string Read(HttpWebResponse response)
        {
            string text;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                text = reader.ReadToEnd();
            if (Diagnostics)
                Trace.WriteLine($"{(int)response.StatusCode} {response.ResponseUri}\n{text}");
            return text;
        }
    }
}
