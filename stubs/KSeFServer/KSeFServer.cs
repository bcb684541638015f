// Stand-in for the KSeF API 2.0 server, for runs and tests on this machine; it is not KSeF. It
// serves the endpoints the library calls, in memory, on 127.0.0.1: challenges, its own RSA key,
// KSeF-token and XAdES authentication, tokens, online and batch sessions with their invoices and
// UPOs, invoice downloads and metadata queries, with errors in KSeF's own shape.
// Usage: KSeFServer PORT [NIP=TOKEN ...]; the API base URL is then http://127.0.0.1:PORT/v2.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

public static class KSeFServer
{
    private class Auth
    {
        public string Token = "", Nip = "";
        public int Code;
        public string Description = "";
        public bool Redeemed;
    }

    private class Grant
    {
        public string Nip = "", AccessToken = "", RefreshToken = "";
        public DateTime AccessValidUntil, RefreshValidUntil;
    }

    private class Session
    {
        public string ReferenceNumber = "", Nip = "";
        public Aes Aes = Aes.Create();
        public JToken FormCode = new JObject();
        public int Code = 100;
        public string Description = "Sesja otwarta";
        public DateTime Created = DateTime.UtcNow, Updated = DateTime.UtcNow;
        public List<Invoice> Invoices = new List<Invoice>();
        public JArray? FileParts;
        public JToken? BatchFile;
        public Dictionary<int, byte[]> Uploaded = new Dictionary<int, byte[]>();
    }

    private class Invoice
    {
        public Session Session = null!;
        public int OrdinalNumber, Code;
        public string ReferenceNumber = "", Hash = "", Description = "", Xml = "";
        public string? FileName, KsefNumber, InvoiceNumber, SellerNip, BuyerNip, IssueDate;
        public DateTime InvoicingDate = DateTime.UtcNow;
    }

    private static readonly Dictionary<string, string> ksefTokens = new Dictionary<string, string>();
    private static readonly Dictionary<string, long> challenges = new Dictionary<string, long>();
    private static readonly Dictionary<string, Auth> auths = new Dictionary<string, Auth>();
    private static readonly List<Grant> grants = new List<Grant>();
    private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
    private static readonly List<Invoice> invoices = new List<Invoice>();
    private static readonly Random random = new Random();
    private static AsymmetricCipherKeyPair keyPair = null!;
    private static string certificate = "";

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args.Skip(1).ToArray());
        Console.WriteLine($"KSeF stand-in at http://127.0.0.1:{args[0]}/v2");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Makes the RSA key and its certificate, then serves requests on a background thread.
    /// </summary>
    public static void Start(int port, string[] nipTokens)
    {
        foreach (string nipToken in nipTokens)
            ksefTokens[nipToken.Split('=')[0]] = nipToken.Substring(nipToken.IndexOf('=') + 1);
        RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        keyPair = generator.GenerateKeyPair();
        X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
        certificateGenerator.SetSerialNumber(BigInteger.One);
        certificateGenerator.SetIssuerDN(new X509Name("CN=KSeF stand-in"));
        certificateGenerator.SetSubjectDN(new X509Name("CN=KSeF stand-in"));
        certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certificateGenerator.SetPublicKey(keyPair.Public);
        certificate = Convert.ToBase64String(certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private)).GetEncoded());

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                try
                {
                    status = Handle(context);
                }
                catch (Exception exception)
                {
                    status = Reply(context, 400, Error(21405, "Błąd walidacji danych wejściowych.", exception.Message));
                }
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {status}");
            }
        }) { IsBackground = true }.Start();
    }

    private static Match match = Match.Empty;

    private static bool Is(string route, string pattern)
    {
        match = Regex.Match(route, "^" + pattern + "$");
        return match.Success;
    }

    private static string Group(int index) => match.Groups[index].Value;

    private static int Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        byte[] content;
        using (MemoryStream memory = new MemoryStream())
        {
            request.InputStream.CopyTo(memory);
            content = memory.ToArray();
        }
        JObject body = request.ContentType == "application/json" && content.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(content)) : new JObject();
        string route = request.HttpMethod + " " + Regex.Replace(request.Url.AbsolutePath, "^/v2", "");
        string? bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
        Grant? grant = grants.FirstOrDefault(g => g.AccessToken == bearer && g.AccessValidUntil > DateTime.UtcNow);

        if (Is(route, "POST /auth/challenge"))
        {
            long timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string challenge = ReferenceNumber("CR");
            challenges[challenge] = timestampMs;
            return Reply(context, 200, new { challenge, timestamp = DateTime.UtcNow.ToString("o"), timestampMs, clientIp = request.RemoteEndPoint.Address.ToString() });
        }
        if (Is(route, "GET /security/public-key-certificates"))
            return Reply(context, 200, new[] { new { certificate, certificateId = "1", publicKeyId = "1", usage = new[] { "KsefTokenEncryption", "SymmetricKeyEncryption" } } });
        if (Is(route, "POST /auth/ksef-token"))
        {
            string nip = CheckNip((string?)body["contextIdentifier"]?["value"]);
            long timestampMs = TakeChallenge((string?)body["challenge"]);
            string[] token = Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String((string)body["encryptedToken"]!))).Split('|');
            bool valid = ksefTokens.TryGetValue(nip, out string? expected) && token[0] == expected && token.Length == 2 && token[1] == timestampMs.ToString();
            return StartAuth(context, nip, valid, 450, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu");
        }
        if (Is(route, "POST /auth/xades-signature"))
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(content));
            string nip = CheckNip(document.SelectSingleNode("//*[local-name()='ContextIdentifier']/*[local-name()='Nip']")?.InnerText);
            TakeChallenge(document.SelectSingleNode("//*[local-name()='Challenge']")?.InnerText);
            // Only the certificate embedded in KeyInfo is used to check the signature, and its
            // trust is never examined. KSeF itself also requires a certificate it recognises, such
            // as a qualified certificate or one it issued.
            return StartAuth(context, nip, VerifyXades(document), 460, "Uwierzytelnianie zakończone niepowodzeniem z powodu nieprawidłowego podpisu");
        }
        if (Is(route, "GET /auth/([^/]+)"))
        {
            if (!auths.TryGetValue(Group(1), out Auth? auth) || auth.Token != bearer)
                return Unauthorized(context);
            // The status set by StartAuth is already final, so the first poll gets 200 or the
            // failure code. KSeF can first report code 100 while authentication is still in
            // progress, so a client's polling loop is not exercised here.
            return Reply(context, 200, new { startDate = DateTime.UtcNow.ToString("o"), status = new { code = auth.Code, description = auth.Description } });
        }
        if (Is(route, "POST /auth/token/redeem"))
        {
            Auth? auth = auths.Values.FirstOrDefault(a => a.Token == bearer && a.Code == 200 && !a.Redeemed);
            if (auth == null)
                return Unauthorized(context);
            auth.Redeemed = true;
            grant = new Grant { Nip = auth.Nip, RefreshToken = NewToken(), RefreshValidUntil = DateTime.UtcNow.AddDays(7) };
            grants.Add(grant);
            return Reply(context, 200, new { accessToken = NewAccessToken(grant), refreshToken = new { token = grant.RefreshToken, validUntil = grant.RefreshValidUntil.ToString("o") } });
        }
        if (Is(route, "POST /auth/token/refresh"))
        {
            grant = grants.FirstOrDefault(g => g.RefreshToken == bearer && g.RefreshValidUntil > DateTime.UtcNow);
            return grant == null ? Unauthorized(context) : Reply(context, 200, new { accessToken = NewAccessToken(grant) });
        }
        if (Is(route, "DELETE /auth/sessions/current"))
        {
            grant ??= grants.FirstOrDefault(g => g.RefreshToken == bearer);
            if (grant == null)
                return Unauthorized(context);
            grants.Remove(grant);
            return Reply(context, 204, null);
        }
        if (Is(route, "PUT /upload/([^/]+)/([0-9]+)"))
        {
            if (!sessions.TryGetValue(Group(1), out Session? uploaded) || uploaded.FileParts == null || uploaded.Code != 100
                || !uploaded.FileParts.Any(p => (int)p["ordinalNumber"]! == int.Parse(Group(2))))
                return Reply(context, 404, null);
            uploaded.Uploaded[int.Parse(Group(2))] = content;
            return Reply(context, 201, null);
        }

        // Everything below needs a valid access token.
        if (!Is(route, "(GET|POST) /(sessions|invoices)/.*"))
            return Reply(context, 404, null);
        if (grant == null)
            return Unauthorized(context);
        if (Is(route, "POST /sessions/(online|batch)"))
        {
            Session opened = new Session { ReferenceNumber = ReferenceNumber(Group(1) == "online" ? "SO" : "SB"), Nip = grant.Nip, FormCode = body["formCode"]! };
            opened.Aes.Key = Decrypt(Convert.FromBase64String((string)body["encryption"]!["encryptedSymmetricKey"]!));
            opened.Aes.IV = Convert.FromBase64String((string)body["encryption"]!["initializationVector"]!);
            sessions[opened.ReferenceNumber] = opened;
            if (Group(1) == "online")
                return Reply(context, 201, new { referenceNumber = opened.ReferenceNumber, validUntil = DateTime.UtcNow.AddHours(12).ToString("o") });
            opened.BatchFile = body["batchFile"]!;
            opened.FileParts = (JArray)opened.BatchFile["fileParts"]!;
            string url = $"{request.Url.Scheme}://{request.Url.Authority}/upload/{opened.ReferenceNumber}/";
            return Reply(context, 201, new
            {
                referenceNumber = opened.ReferenceNumber,
                partUploadRequests = opened.FileParts.Select(p => new { ordinalNumber = (int)p["ordinalNumber"]!, method = "PUT", url = url + p["ordinalNumber"], headers = new { } }),
            });
        }
        if (Is(route, "GET /invoices/ksef/([^/]+)"))
        {
            Invoice? invoice = invoices.FirstOrDefault(i => i.KsefNumber == Group(1) && (i.SellerNip == grant.Nip || i.BuyerNip == grant.Nip));
            return invoice == null ? Reply(context, 400, Error(21164, "Faktura o podanym identyfikatorze nie istnieje.", Group(1)))
                : Reply(context, 200, invoice.Xml, "application/xml");
        }
        if (Is(route, "POST /invoices/query/metadata"))
        {
            string subjectType = (string)body["subjectType"]!;
            DateTime from = ((DateTime)body["dateRange"]!["from"]!).Date;
            DateTime to = body["dateRange"]!["to"] == null ? DateTime.MaxValue : ((DateTime)body["dateRange"]!["to"]!).Date;
            int pageOffset = int.Parse(request.QueryString["pageOffset"] ?? "0"), pageSize = int.Parse(request.QueryString["pageSize"] ?? "10");
            List<Invoice> found = invoices.Where(i => (subjectType == "Subject1" ? i.SellerNip : subjectType == "Subject2" ? i.BuyerNip : null) == grant.Nip
                && DateTime.Parse(i.IssueDate) >= from && DateTime.Parse(i.IssueDate) <= to).ToList();
            return Reply(context, 200, new
            {
                hasMore = (pageOffset + 1) * pageSize < found.Count,
                isTruncated = false,
                invoices = found.Skip(pageOffset * pageSize).Take(pageSize).Select(i => new
                {
                    ksefNumber = i.KsefNumber,
                    invoiceNumber = i.InvoiceNumber,
                    issueDate = i.IssueDate,
                    invoicingDate = i.InvoicingDate.ToString("o"),
                    seller = new { nip = i.SellerNip },
                    buyer = new { identifier = new { type = "Nip", value = i.BuyerNip } },
                    invoiceHash = i.Hash,
                    formCode = i.Session.FormCode,
                }),
            });
        }
        if (!Is(route, "(GET|POST) /sessions/(online/|batch/)?([^/]+)(/.*)?"))
            return Reply(context, 404, null);
        if (!sessions.TryGetValue(Group(3), out Session? session) || session.Nip != grant.Nip)
            return Reply(context, 400, Error(21170, "Sesja o podanym numerze referencyjnym nie istnieje.", Group(3)));
        if (Is(route, "POST /sessions/online/[^/]+/invoices"))
        {
            if (session.Code != 100)
                return Reply(context, 400, Error(21180, "Sesja jest zamknięta.", session.ReferenceNumber));
            byte[] encrypted = Convert.FromBase64String((string)body["encryptedInvoiceContent"]!);
            Invoice invoice;
            if (Hash(encrypted) != (string?)body["encryptedInvoiceHash"] || encrypted.Length != (long)body["encryptedInvoiceSize"]!)
                invoice = AddInvoice(session, null, null, "Skrót lub rozmiar zaszyfrowanej faktury nie zgadza się z treścią");
            else
            {
                byte[]? plain = null;
                try
                {
                    plain = Decrypt(session.Aes, encrypted);
                }
                catch (CryptographicException)
                {
                }
                invoice = plain == null ? AddInvoice(session, null, null, "Nie udało się odszyfrować faktury")
                    : Hash(plain) != (string?)body["invoiceHash"] || plain.Length != (long)body["invoiceSize"]! ? AddInvoice(session, plain, null, "Skrót lub rozmiar faktury nie zgadza się z treścią")
                    : AddInvoice(session, plain, null, null);
            }
            // The invoice's final status (200 or 450) is already set when the 202 is returned.
            // KSeF processes sent invoices asynchronously and can first report them as accepted
            // for further processing, so clients that poll for a final status get it on the first
            // call here.
            return Reply(context, 202, new { referenceNumber = invoice.ReferenceNumber });
        }
        if (Is(route, "POST /sessions/(online|batch)/[^/]+/close"))
        {
            if (session.Code != 100)
                return Reply(context, 400, Error(21180, "Sesja jest zamknięta.", session.ReferenceNumber));
            string? failure = session.FileParts == null ? null : ProcessBatch(session);
            // Closing a session completes all processing synchronously, moving straight from 100
            // to 200 or 405. KSeF processes a closed session asynchronously, so its status passes
            // through intermediate codes before reaching a final one.
            session.Code = failure == null ? 200 : 405;
            session.Description = failure ?? "Sesja przetworzona pomyślnie";
            session.Updated = DateTime.UtcNow;
            return Reply(context, 204, null);
        }
        if (Is(route, "GET /sessions/[^/]+"))
            return Reply(context, 200, new
            {
                status = new { code = session.Code, description = session.Description },
                dateCreated = session.Created.ToString("o"),
                dateUpdated = session.Updated.ToString("o"),
                invoiceCount = session.Invoices.Count,
                successfulInvoiceCount = session.Invoices.Count(i => i.Code == 200),
                failedInvoiceCount = session.Invoices.Count(i => i.Code != 200),
            });
        if (Is(route, "GET /sessions/[^/]+/invoices"))
        {
            int pageSize = int.Parse(request.QueryString["pageSize"] ?? "10");
            int start = int.Parse(request.Headers["x-continuation-token"] ?? "0");
            return Reply(context, 200, new
            {
                continuationToken = start + pageSize < session.Invoices.Count ? (start + pageSize).ToString() : null,
                invoices = session.Invoices.Skip(start).Take(pageSize).Select(SessionInvoice),
            });
        }
        if (Is(route, "GET /sessions/[^/]+/invoices/([^/]+)(/upo)?"))
        {
            Invoice? invoice = session.Invoices.FirstOrDefault(i => i.ReferenceNumber == Group(1));
            if (invoice == null)
                return Reply(context, 400, Error(21179, "Faktura o podanym numerze referencyjnym nie istnieje.", Group(1)));
            if (Group(2) == "")
                return Reply(context, 200, SessionInvoice(invoice));
            if (invoice.KsefNumber == null)
                return Reply(context, 400, Error(21178, "UPO dla faktury nie istnieje.", invoice.ReferenceNumber));
            // The UPO built here is a small unsigned XML with a handful of elements. KSeF's UPO is
            // a signed document with a much richer structure, so code that parses or verifies real
            // UPOs is not tested by this reply.
            return Reply(context, 200, new XElement("Potwierdzenie",
                new XElement("NumerReferencyjnySesji", session.ReferenceNumber),
                new XElement("Dokument",
                    new XElement("NumerKSeFDokumentu", invoice.KsefNumber),
                    new XElement("NumerFaktury", invoice.InvoiceNumber),
                    new XElement("SkrotDokumentu", invoice.Hash),
                    new XElement("DataPrzyjecia", invoice.InvoicingDate.ToString("o")))).ToString(), "application/xml");
        }
        return Reply(context, 404, null);
    }

    /// <summary>
    /// Decrypts and joins the uploaded parts of a batch, checks them against what was declared,
    /// and processes each file of the ZIP as an invoice. Gives the reason of a failure, else null.
    /// </summary>
    private static string? ProcessBatch(Session session)
    {
        MemoryStream zip = new MemoryStream();
        foreach (JToken part in session.FileParts!.OrderBy(p => (int)p["ordinalNumber"]!))
        {
            if (!session.Uploaded.TryGetValue((int)part["ordinalNumber"]!, out byte[]? uploaded))
                return $"Brak części {part["ordinalNumber"]} paczki";
            if (Hash(uploaded) != (string?)part["fileHash"] || uploaded.Length != (long)part["fileSize"]!)
                return $"Skrót lub rozmiar części {part["ordinalNumber"]} paczki nie zgadza się z treścią";
            byte[] plain = Decrypt(session.Aes, uploaded);
            zip.Write(plain, 0, plain.Length);
        }
        if (Hash(zip.ToArray()) != (string?)session.BatchFile!["fileHash"] || zip.Length != (long)session.BatchFile["fileSize"]!)
            return "Skrót lub rozmiar paczki nie zgadza się z treścią";
        using (ZipArchive archive = new ZipArchive(zip))
            foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name != ""))
                using (Stream stream = entry.Open())
                using (MemoryStream file = new MemoryStream())
                {
                    stream.CopyTo(file);
                    AddInvoice(session, file.ToArray(), entry.FullName, null);
                }
        return null;
    }

    /// <summary>
    /// Stores an invoice of a session. One that failed a check, or whose XML lacks the seller's
    /// NIP, the issue date (P_1) or the number (P_2), gets status 450 with the reason; the others
    /// get a KSeF number and status 200.
    /// </summary>
    private static Invoice AddInvoice(Session session, byte[]? plain, string? fileName, string? failure)
    {
        Invoice invoice = new Invoice { Session = session, OrdinalNumber = session.Invoices.Count + 1, ReferenceNumber = ReferenceNumber("EE"), FileName = fileName, Hash = plain == null ? "" : Hash(plain) };
        session.Invoices.Add(invoice);
        if (failure == null)
        {
            try
            {
                invoice.Xml = Encoding.UTF8.GetString(plain!).TrimStart('\uFEFF');
                XDocument document = XDocument.Parse(invoice.Xml);
                string? Value(params string[] path) => path.Aggregate((IEnumerable<XElement>)new[] { document.Root! }, (e, name) => e.Elements().Where(c => c.Name.LocalName == name)).FirstOrDefault()?.Value;
                invoice.SellerNip = Value("Podmiot1", "DaneIdentyfikacyjne", "NIP");
                invoice.BuyerNip = Value("Podmiot2", "DaneIdentyfikacyjne", "NIP");
                invoice.IssueDate = Value("Fa", "P_1");
                invoice.InvoiceNumber = Value("Fa", "P_2");
                // Only the root element's name and three fields are checked. KSeF validates the
                // whole invoice against the schema given by the session's form code, so an invoice
                // accepted here may be rejected by KSeF.
                if (document.Root!.Name.LocalName != "Faktura" || invoice.SellerNip == null || invoice.InvoiceNumber == null || !DateTime.TryParse(invoice.IssueDate, out _))
                    failure = "Brak wymaganych danych faktury: NIP sprzedawcy, P_1 lub P_2";
            }
            catch (XmlException exception)
            {
                failure = exception.Message;
            }
        }
        invoice.Code = failure == null ? 200 : 450;
        invoice.Description = failure == null ? "Sukces" : "Błąd weryfikacji semantyki dokumentu faktury: " + failure;
        if (failure == null)
        {
            invoice.KsefNumber = KsefNumber(invoice.SellerNip!);
            invoices.Add(invoice);
        }
        return invoice;
    }

    private static object SessionInvoice(Invoice invoice) => new
    {
        ordinalNumber = invoice.OrdinalNumber,
        invoiceNumber = invoice.InvoiceNumber,
        ksefNumber = invoice.KsefNumber,
        referenceNumber = invoice.ReferenceNumber,
        invoiceHash = invoice.Hash,
        invoiceFileName = invoice.FileName,
        invoicingDate = invoice.InvoicingDate.ToString("o"),
        status = new { code = invoice.Code, description = invoice.Description },
    };

    /// <summary>
    /// Checks the signature, its SignedProperties reference and the certificate digest in them,
    /// with the certificate carried in KeyInfo.
    /// </summary>
    private static bool VerifyXades(XmlDocument document)
    {
        if (!(document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0] is XmlElement signature))
            return false;
        SignedXml signedXml = new SignedXml(document);
        signedXml.LoadXml(signature);
        X509Certificate2? signer = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
        return signer != null
            && signedXml.SignedInfo.References.Cast<Reference>().Any(r => r.Type == "http://uri.etsi.org/01903#SignedProperties")
            && document.SelectSingleNode("//*[local-name()='CertDigest']/*[local-name()='DigestValue']")?.InnerText == Hash(signer.RawData)
            && signedXml.CheckSignature(signer, true);
    }

    /// <summary>
    /// Starts an authentication whose status is already known: 200 when valid, else the failure
    /// code with its description.
    /// </summary>
    private static int StartAuth(HttpListenerContext context, string nip, bool valid, int failureCode, string failure)
    {
        Auth auth = new Auth { Token = NewToken(), Nip = nip, Code = valid ? 200 : failureCode, Description = valid ? "Uwierzytelnianie zakończone sukcesem" : failure };
        string referenceNumber = ReferenceNumber("AU");
        auths[referenceNumber] = auth;
        return Reply(context, 202, new { referenceNumber, authenticationToken = new { token = auth.Token, validUntil = DateTime.UtcNow.AddHours(1).ToString("o") } });
    }

    private static long TakeChallenge(string? challenge)
    {
        if (challenge == null || !challenges.TryGetValue(challenge, out long timestampMs) || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestampMs > 600_000)
            throw new ArgumentException("Nieznane lub wygasłe wyzwanie: " + challenge);
        challenges.Remove(challenge);
        return timestampMs;
    }

    /// <summary>
    /// A NIP has ten digits, the last one the checksum of the others.
    /// </summary>
    private static string CheckNip(string? nip)
    {
        int[] weights = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
        if (nip == null || !Regex.IsMatch(nip, "^[0-9]{10}$") || weights.Select((w, i) => w * (nip[i] - '0')).Sum() % 11 != nip[9] - '0')
            throw new ArgumentException("Nieprawidłowy identyfikator kontekstu: " + nip);
        return nip;
    }

    private static object NewAccessToken(Grant grant)
    {
        grant.AccessToken = NewToken();
        grant.AccessValidUntil = DateTime.UtcNow.AddMinutes(15);
        return new { token = grant.AccessToken, validUntil = grant.AccessValidUntil.ToString("o") };
    }

    private static string NewToken() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Hex(16);

    private static string Hex(int bytes)
    {
        byte[] data = new byte[bytes];
        random.NextBytes(data);
        return BitConverter.ToString(data).Replace("-", "");
    }

    private static string ReferenceNumber(string type) => $"{DateTime.UtcNow:yyyyMMdd}-{type}-{Hex(5)}-{Hex(5)}-{Hex(1)}";

    /// <summary>
    /// NIP-YYYYMMDD-HEX12-CC, CC being the CRC-8 (polynomial 0x07) of the first 32 characters.
    /// </summary>
    private static string KsefNumber(string nip)
    {
        string number = $"{nip}-{DateTime.UtcNow:yyyyMMdd}-{Hex(6)}";
        int crc = 0;
        foreach (byte b in Encoding.ASCII.GetBytes(number))
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
        }
        return $"{number}-{crc:X2}";
    }

    private static string Hash(byte[] data)
    {
        using (SHA256 sha256 = SHA256.Create())
            return Convert.ToBase64String(sha256.ComputeHash(data));
    }

    private static byte[] Decrypt(byte[] data)
    {
        OaepEncoding oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        oaep.Init(false, keyPair.Private);
        return oaep.ProcessBlock(data, 0, data.Length);
    }

    private static byte[] Decrypt(Aes aes, byte[] data)
    {
        using (ICryptoTransform decryptor = aes.CreateDecryptor())
            return decryptor.TransformFinalBlock(data, 0, data.Length);
    }

    private static object Error(int code, string description, string detail) => new
    {
        exception = new
        {
            exceptionDetailList = new[] { new { exceptionCode = code, exceptionDescription = description, details = new[] { detail } } },
            referenceNumber = ReferenceNumber("EX"),
            serviceCode = Hex(8),
            serviceCtx = "srvKSeF",
            serviceName = "KSeF stand-in",
            timestamp = DateTime.UtcNow.ToString("o"),
        },
    };

    private static int Unauthorized(HttpListenerContext context) =>
        Reply(context, 401, new { title = "Unauthorized", status = 401, detail = "Brak ważnego tokenu." }, "application/problem+json");

    private static int Reply(HttpListenerContext context, int status, object? body, string contentType = "application/json")
    {
        byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : body as string ?? JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
        return status;
    }
}
