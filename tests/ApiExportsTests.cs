/*
 * Starts one local server on a free loopback port and points every test at it through KSEF_API_URL
 * and SelectEnvironment. Each test then calls the exported entry points as a native host would: it
 * passes unmanaged ANSI strings and pointer out-parameters and checks the integer codes that come
 * back. Helpers chain these calls: SendInvoice authenticates, opens, sends and closes an online
 * session, and ReadSessionInvoices lists that session's invoices by index until a read fails.
 * Tests run one at a time because they share process-wide state such as Globals.api, the
 * environment variable and the last recorded errors.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each entry point of ApiExports, called as the native host calls it, against stubs/KSeFServer
/// started here on a free loopback port.
/// </summary>
public unsafe class ApiExportsTests
{
    /// <summary>
    /// The server is started with only this identifier and token pair, so this token is the one
    /// that authenticates for this identifier.
    /// </summary>
    private const string Nip = "1111111111";
    private const string Token = "test-token";
    private static readonly string apiUrl;

    /// <summary>
    /// Runs once for the class, so all tests share one server. Binding to port 0 lets the OS choose
    /// a free port, which is read and then released so the server can bind it.
    /// </summary>
    static ApiExportsTests()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Each credential is handed to the server as an "identifier=token" string.
        KSeFServer.Start(port, new[] { $"{Nip}={Token}" });
        apiUrl = $"http://127.0.0.1:{port}/v2";
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the URL restored and an
    /// environment selected again. This undoes changes such as the /v1 URL or Globals.api being
    /// cleared.
    /// </summary>
    public ApiExportsTests()
    {
        Environment.SetEnvironmentVariable("KSEF_API_URL", apiUrl);
        Assert.Equal(0, ApiExports.SelectEnvironment(In("Test"), In(Nip)));
    }

    /// <summary>
    /// Copies the text into unmanaged memory as a zero-terminated ANSI string, the form the exports
    /// take as input.
    /// </summary>
    private static sbyte* In(string value) => (sbyte*)Marshal.StringToHGlobalAnsi(value);

    /// <summary>
    /// Gives an 8192-byte buffer: 8191 spaces plus the terminator that StringToHGlobalAnsi adds.
    /// The exports write their outputs into this buffer.
    /// </summary>
    private static sbyte* Out() => In(new string(' ', 8191));

    /// <summary>
    /// Reads up to the first zero byte and strips the trailing space padding, so a value shorter
    /// than the buffer reads back without the spaces.
    /// </summary>
    private static string Read(sbyte* buffer) => new string(buffer).TrimEnd(' ');

    private static int IsAuthenticated()
    {
        // Starts at -1 so that a value the export never wrote fails both the 0 and the 1 checks.
        int isAuthenticated = -1;
        Assert.Equal(0, ApiExports.IsAuthenticated(&isAuthenticated));
        return isAuthenticated;
    }

    /// <summary>
    /// Base64 of the SHA-256 digest, the same form in which the session and query exports report
    /// invoice hashes.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToBase64String(SHA256.Create().ComputeHash(data));

    /// <summary>
    /// Swaps the number inside the invoice.xml template, so each test's invoice has its own content
    /// and its own hash.
    /// </summary>
    private static string Invoice(string number) => File.ReadAllText("invoice.xml").Replace("FV/1/12/2026", number);

    /// <summary>
    /// Sends the invoice in a new online session and closes it; gives the session's reference.
    /// </summary>
    private static string SendInvoice(string invoice, out string invoiceReferenceNumber)
    {
        // Authenticates with the valid token before opening the session.
        Assert.Equal(0, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        sbyte* session = Out(), reference = Out();
        // The "1-0E" given here comes back as the schema version in the invoice summaries checked
        // by SentInvoiceIsDownloadedAndFoundByQuery.
        Assert.Equal(0, ApiExports.OpenOnlineSession(In("FA (3)"), In("1-0E"), session));
        // SendOnlineSessionInvoice takes a file path rather than the text, so the invoice is
        // written to a temporary file first.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, invoice);
        Assert.Equal(0, ApiExports.SendOnlineSessionInvoice(session, In(path), reference));
        // The buffer that OpenOnlineSession filled is passed back unchanged as the session input
        // to both the send call and the close call.
        Assert.Equal(0, ApiExports.CloseOnlineSession(session));
        invoiceReferenceNumber = Read(reference);
        return Read(session);
    }

    /// <summary>
    /// Holds only the outputs of ReadSessionInvoice that tests check; the ordinal and two other
    /// outputs are thrown away.
    /// </summary>
    private struct Entry
    {
        public int Code;
        public string KsefNumber, Hash, InvoicingDate, Description;
    }

    private static Entry[] ReadSessionInvoices(string session)
    {
        // GetSessionInvoices loads the list, then ReadSessionInvoice reads it by index. Because
        // Range is lazy, TakeWhile stops at the first nonzero result and the loop is capped at
        // 100. For example, with one invoice, index 0 gives 0 and index 1 gives 2, which yields a
        // one-element array.
        Assert.Equal(0, ApiExports.GetSessionInvoices(In(session)));
        return Enumerable.Range(0, 100).Select(index =>
        {
            sbyte* ksefNumber = Out(), hash = Out(), date = Out(), description = Out();
            int ordinal, code;
            int result = ApiExports.ReadSessionInvoice(index, &ordinal, Out(), Out(), hash, date, ksefNumber, &code, description);
            // Returning a null Entry? on failure gives TakeWhile a value to stop on.
            return result == 0 ? new Entry { Code = code, KsefNumber = Read(ksefNumber), Hash = Read(hash), InvoicingDate = Read(date), Description = Read(description) } : (Entry?)null;
        }).TakeWhile(e => e != null).Select(e => e!.Value).ToArray();
    }

    [Fact]
    public void TokenAuthenticationAndItsEnd()
    {
        // With nothing authenticated yet, terminating returns 10. A wrong token then returns 3 and
        // leaves the state unauthenticated.
        Assert.Equal(10, ApiExports.TerminateAuthSession());
        Assert.Equal(3, ApiExports.KsefTokenAuth(In(Nip), In("wrong-token")));
        Assert.Equal(0, IsAuthenticated());
        Assert.Equal(0, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        Assert.Equal(1, IsAuthenticated());
        Assert.Equal(0, ApiExports.TerminateAuthSession());
        Assert.Equal(0, IsAuthenticated());
    }

    [Fact]
    public void DiagnosticsTraceEachExchangeAndUnknownEnvironmentFails()
    {
        // With diagnostics on, each request is traced as "METHOD url" and each response as "status
        // url". The listener is removed before the asserts so that later tests do not write into
        // it.
        StringWriter trace = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        Assert.Equal(0, ApiExports.SetDiagnostics(true));
        Assert.Equal(0, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        Trace.Listeners.Remove(listener);
        Assert.Contains($"POST {apiUrl}/auth/challenge", trace.ToString());
        Assert.Contains($"200 {apiUrl}/auth/token/redeem", trace.ToString());
        // An unknown environment name returns 1.
        Assert.Equal(1, ApiExports.SelectEnvironment(In("Nieznane"), In(Nip)));
    }

    [Fact]
    public void CallBeforeSelectEnvironmentGivesItsMessage()
    {
        // Clearing Globals.api leaves no selected environment, so the call fails with 1 and keeps
        // a message that GetLastException returns.
        Globals.api = null;
        Assert.Equal(1, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        sbyte* message = Out();
        Assert.Equal(0, ApiExports.GetLastException(message));
        Assert.NotEqual("", Read(message));
    }

    [Fact]
    public void KSeFErrorIsReadFromIndexZeroUntilTwo()
    {
        // An identifier the server does not know gives 7, and the server's error details are
        // stored at index 0. Index 1 returns 2, which shows there is exactly one error entry.
        Assert.Equal(7, ApiExports.KsefTokenAuth(In("1234567890"), In(Token)));
        sbyte* serviceName = Out(), description = Out();
        int code;
        Assert.Equal(0, ApiExports.GetLastKSeFException(0, Out(), Out(), Out(), serviceName, Out(), &code, description));
        Assert.Equal(21405, code);
        Assert.Equal("Błąd walidacji danych wejściowych.", Read(description));
        Assert.Equal("KSeF stand-in", Read(serviceName));
        Assert.Equal(2, ApiExports.GetLastKSeFException(1, Out(), Out(), Out(), Out(), Out(), &code, Out()));
    }

    [Fact]
    public void HttpFailureGivesOneAndItsStatus()
    {
        // The /v1 path makes the server answer 404. Authentication then returns 1, and the HTTP
        // status is read back through GetLastWebExceptionStatusCode.
        Environment.SetEnvironmentVariable("KSEF_API_URL", apiUrl.Replace("/v2", "/v1"));
        Assert.Equal(0, ApiExports.SelectEnvironment(In("Test"), In(Nip)));
        Assert.Equal(1, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        int status;
        Assert.Equal(0, ApiExports.GetLastWebExceptionStatusCode(&status));
        Assert.Equal(404, status);
    }

    [Fact]
    public void CertificateAuthentication()
    {
        // The password decrypts key.pem. Using other-key.pem returns 3, the same code a rejected
        // token gives. A wrong password returns 1 and leaves no authentication in place.
        Assert.Equal(0, ApiExports.KsefCertificateAuth(In(Nip), In("cert.pem"), In("key.pem"), In("example-password")));
        Assert.Equal(1, IsAuthenticated());
        Assert.Equal(0, ApiExports.TerminateAuthSession());
        Assert.Equal(3, ApiExports.KsefCertificateAuth(In(Nip), In("cert.pem"), In("other-key.pem"), In("example-password")));
        Assert.Equal(1, ApiExports.KsefCertificateAuth(In(Nip), In("cert.pem"), In("key.pem"), In("wrong-password")));
        Assert.Equal(0, IsAuthenticated());
    }

    [Fact]
    public void OnlineSessionInvoiceIsReadBack()
    {
        string invoice = Invoice("FV/10/12/2026");
        string session = SendInvoice(invoice, out string reference);
        int code;
        Assert.Equal(0, ApiExports.GetSessionStatus(In(session), &code, Out()));
        Assert.Equal(200, code);
        Entry entry = ReadSessionInvoices(session).Single();
        Assert.Equal(200, entry.Code);
        // The KSeF number is built from the identifier, eight digits, twelve hex digits and two
        // hex digits.
        Assert.Matches("^1111111111-[0-9]{8}-[0-9A-F]{12}-[0-9A-F]{2}$", entry.KsefNumber);
        Assert.Equal(Hash(Encoding.UTF8.GetBytes(invoice)), entry.Hash);
        // The invoicing date is expected to be today's UTC date in yyyy-MM-dd form.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), entry.InvoicingDate);

        sbyte* ksefNumber = Out();
        // Looks up one invoice by the session reference together with the invoice reference that
        // SendOnlineSessionInvoice returned.
        Assert.Equal(0, ApiExports.GetSessionInvoice(In(session), In(reference), Out(), Out(), ksefNumber, Out(), &code, Out(), Out()));
        Assert.Equal(entry.KsefNumber, Read(ksefNumber));
        string upo = Path.GetTempFileName();
        // GetUpo writes the UPO to the given path, and the UPO carries the invoice's KSeF number.
        Assert.Equal(0, ApiExports.GetUpo(In(session), In(reference), In(upo)));
        Assert.Contains(entry.KsefNumber, File.ReadAllText(upo));
    }

    [Fact]
    public void UnreadableInvoiceGetsErrorStatusAndReadersEndWithTwo()
    {
        // Malformed XML still gets through send and close, but it is listed with status 450 and an
        // empty KSeF number.
        string session = SendInvoice("<Faktura", out _);
        Entry entry = ReadSessionInvoices(session).Single();
        Assert.Equal(450, entry.Code);
        Assert.Equal("", entry.KsefNumber);
        int number, code;
        Assert.Equal(2, ApiExports.ReadSessionInvoice(1, &number, Out(), Out(), Out(), Out(), Out(), &code, Out()));
    }

    [Fact]
    public void SentInvoiceIsDownloadedAndFoundByQuery()
    {
        string invoice = Invoice("FV/20/12/2026");
        Entry sent = ReadSessionInvoices(SendInvoice(invoice, out _)).Single();
        string path = Path.GetTempFileName();
        // Downloading by KSeF number returns exactly the text that was sent.
        Assert.Equal(0, ApiExports.GetInvoice(In(sent.KsefNumber), In(path)));
        Assert.Equal(invoice, File.ReadAllText(path));

        string[] Query(string subjectType)
        {
            // Queries by subject type and date range, then reads summaries from index 0 until the
            // first nonzero result, with a cap of 1000. Each summary is joined as "hash date
            // number schema".
            Assert.Equal(0, ApiExports.QueryInvoicesMetadata(In(subjectType), In("2026-11-01"), In("2026-12-31")));
            return Enumerable.Range(0, 1000).Select(index =>
            {
                sbyte* hash = Out(), date = Out(), ksefNumber = Out(), schemaVersion = Out();
                return ApiExports.ReadInvoiceSummary(index, hash, date, ksefNumber, schemaVersion) == 0
                    ? $"{Read(hash)} {Read(date)} {Read(ksefNumber)} {Read(schemaVersion)}" : null;
            }).TakeWhile(summary => summary != null).ToArray()!;
        }
        // The sent invoice appears in the Subject1 results only, not in Subject2.
        Assert.Contains($"{sent.Hash} {sent.InvoicingDate} {sent.KsefNumber} 1-0E", Query("Subject1"));
        Assert.DoesNotContain(Query("Subject2"), summary => summary.Contains(sent.KsefNumber));

        // An unknown KSeF number gives 7, and the stored KSeF error carries code 21164.
        Assert.Equal(7, ApiExports.GetInvoice(In("1111111111-20260101-000000000000-00"), In(path)));
        int code;
        Assert.Equal(0, ApiExports.GetLastKSeFException(0, Out(), Out(), Out(), Out(), Out(), &code, Out()));
        Assert.Equal(21164, code);
    }

    [Fact]
    public void BatchSessionProcessesEachFileOfTheZip()
    {
        // The archive holds two invoices and one text file that is not an invoice. Their statuses
        // come back in entry order: 200, 200, then 450.
        string zip = Path.GetTempFileName();
        using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach ((string name, string content) in new[] { ("a.xml", Invoice("FV/30/12/2026")), ("b.xml", Invoice("FV/31/12/2026")), ("c.txt", "no invoice") })
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(content);
        Assert.Equal(0, ApiExports.KsefTokenAuth(In(Nip), In(Token)));
        sbyte* session = Out();
        // Opening reads the zip and writes the session reference. UploadBatchSession takes no
        // arguments and works on the batch opened last, and closing it is done through the same
        // reference.
        Assert.Equal(0, ApiExports.OpenBatchSession(In("FA (3)"), In("1-0E"), In(zip), session));
        Assert.Equal(0, ApiExports.UploadBatchSession());
        Assert.Equal(0, ApiExports.CloseBatchSession(session));
        Entry[] entries = ReadSessionInvoices(Read(session));
        Assert.Equal(new[] { 200, 200, 450 }, entries.Select(e => e.Code));
        Assert.All(entries.Take(2), e => Assert.NotEqual("", e.KsefNumber));
    }

    [Fact]
    public void VerificationLinks()
    {
        sbyte* url = Out();
        // (byte)i wraps past 255, so the 32 bytes run 248 to 255 and then 0 to 23.
        string hash = Convert.ToBase64String(Enumerable.Range(248, 32).Select(i => (byte)i).ToArray());
        Assert.Equal(0, ApiExports.BuildInvoiceVerificationUrl(In(hash), In("2026-12-01"), url));
        // The date given as yyyy-MM-dd appears in the link as dd-MM-yyyy, and the hash appears in
        // base64url form without padding.
        Assert.Equal("https://qr-test.ksef.mf.gov.pl/invoice/1111111111/01-12-2026/-Pn6-_z9_v8AAQIDBAUGBwgJCgsMDQ4PEBESExQVFhc", Read(url));

        url = Out();
        Assert.Equal(0, ApiExports.BuildCertificateVerificationUrl(In(hash), In("cert.pem"), In("key.pem"), In("example-password"), url));
        string link = Read(url);
        X509Certificate2 certificate = new X509Certificate2("cert.pem");
        Assert.StartsWith($"https://qr-test.ksef.mf.gov.pl/certificate/Nip/1111111111/1111111111/{certificate.SerialNumber}/-Pn6-_z9_v8AAQIDBAUGBwgJCgsMDQ4PEBESExQVFhc/", link);
        string signature = link.Substring(link.LastIndexOf('/') + 1).Replace('-', '+').Replace('_', '/');
        byte[] signed = Encoding.UTF8.GetBytes(link.Substring("https://".Length, link.LastIndexOf('/') - "https://".Length));
        // Checks an RSA-PSS signature with SHA-256 and a 32-byte salt against the public key of
        // cert.pem.
        PssSigner verifier = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        verifier.Init(false, DotNetUtilities.FromX509Certificate(certificate).GetPublicKey());
        verifier.BlockUpdate(signed, 0, signed.Length);
        Assert.True(verifier.VerifySignature(Convert.FromBase64String(signature.PadRight(signature.Length + (4 - signature.Length % 4) % 4, '='))));
    }

    [Fact]
    public void AmountsRoundToTheNearestGroszOnBothSidesOfZero()
    {
        int grosze = 0;
        // -0.01 gives -1 grosz. -0.125 gives -13, not -12, so a midpoint is rounded away from
        // zero.
        ApiExports.ExportAmount(-0.01f, &grosze);
        Assert.Equal(-1, grosze);
        ApiExports.ExportAmount(-0.125m, &grosze);
        Assert.Equal(-13, grosze);
    }

    /// <summary>
    /// XadesAuth with the example certificate and key in the current user's store: the dialog lists
    /// it, it is chosen through the dialog's own controls, and the warning about its self-signed
    /// chain is answered Yes. Then Cancel gives 6. The certificate goes into Mono's store with
    /// certmgr, as the README says, before this process reads the store.
    /// </summary>
    [Fact]
    public void CertificateChosenInDialog()
    {
        X509Certificate2 certificate = new X509Certificate2("cert.pem");
        string cer = Path.Combine(Path.GetTempPath(), "example.cer");
        File.Copy("cert.pem", cer, true);
        // The first call adds the certificate from a .cer copy of cert.pem. The second imports the
        // private key from example.pfx with the example password.
        foreach (string arguments in new[] { $"-add -c My {cer}", "-importKey -c -p example-password My example.pfx" })
            Process.Start(new ProcessStartInfo("certmgr", arguments) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // The store is opened read-write so that the finally block can remove the certificate.
        store.Open(OpenFlags.ReadWrite);
        try
        {
            string? answer = "Yes";
            // A WinForms Timer ticks on the UI thread, so the handler still runs every 200 ms
            // while XadesAuth shows its modal dialogs.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form is XAdES.SelectCertificate dialog)
                    {
                        ListView list = dialog.Controls.OfType<ListView>().Single();
                        list.Items.Cast<ListViewItem>().Single(i => ((X509Certificate2)i.Tag).Thumbprint == certificate.Thumbprint).Selected = true;
                        // The dialog is answered with OK while answer is set and with Anuluj once
                        // it is null. Any other open form, such as the self-signed warning, gets
                        // the button whose text equals answer.
                        dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == (answer == null ? "Anuluj" : "OK")).PerformClick();
                    }
                    else
                        form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer)?.PerformClick();
                }
            };
            timer.Start();
            Assert.Equal(0, ApiExports.XadesAuth(In(Nip)));
            Assert.Equal(1, IsAuthenticated());
            // With answer cleared, the next call's dialog is cancelled, and the export returns 6.
            answer = null;
            Assert.Equal(6, ApiExports.XadesAuth(In(Nip)));
            timer.Stop();
        }
        finally
        {
            // Removes the installed certificate from the store whether or not the asserts passed.
            store.Remove(certificate);
            store.Close();
        }
    }
}
