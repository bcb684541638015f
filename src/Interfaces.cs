/*
 * Divides the client's public operations into six contracts: authentication, online sessions,
 * session queries, invoice retrieval, QR links and batch sessions, all of which Api implements.
 */
using WeldeRia.MK.KSeF.Model.V2;
using System.Security.Cryptography.X509Certificates;

namespace WeldeRia.MK.KSeF.Interfaces.V2
{
    /// <summary>
    /// Api's session and invoice calls need one of these logins to succeed first, because they send
    /// its access token.
    /// </summary>
    public interface IAuth
    {
        bool XadesAuth(string identifier, X509Certificate2? certificate);
        bool XadesAuth(string identifier, string certPemPath, string encryptedKeyPemPath, string keyPassword);
        bool KsefTokenAuth(string identifier, string token);
        bool IsAuthenticated();
        void TerminateAuthSession();
    }


    /// <summary>
    /// Sending and closing take the reference number that OpenOnlineSession returned on the same
    /// instance.
    /// </summary>
    public interface IOnlineSession
    {
        OpenOnlineSessionResponse? OpenOnlineSession(string systemCode, string schemaVersion);
        SendInvoiceResponse? SendOnlineSessionInvoice(string sessionReferenceNumber, string invoice);
        void CloseOnlineSession(string sessionReferenceNumber);
    }


    public interface ISession
    {
        SessionStatusResponse? GetSessionStatus(string sessionReferenceNumber);
        SessionInvoice[] GetSessionInvoices(string sessionReferenceNumber);
        SessionInvoice? GetSessionInvoice(string sessionReferenceNumber, string invoiceReferenceNumber);
        string? GetUpo(string sessionReferenceNumber, string invoiceReferenceNumber);
    }


    public interface IInvoices
    {
        string? GetInvoice(string ksefNumber);
        InvoiceSummary[] QueryInvoicesMetadata(InvoiceQueryFilters invoiceQueryFilters);
    }


    /// <summary>
    /// Both methods take the invoice hash as standard Base64.
    /// </summary>
    public interface IQrCodes
    {
        string BuildInvoiceVerificationUrl(string invoiceHash, string issueDate);
        string BuildCertificateVerificationUrl(string invoiceHash, string certPemPath, string encryptedKeyPemPath, string keyPassword);
    }


    /// <summary>
    /// The calls go in the order open, upload, close. UploadBatchSession takes no arguments because
    /// it uses the parts kept by the last OpenBatchSession.
    /// </summary>
    public interface IBatchSession
    {
        string? OpenBatchSession(string systemCode, string schemaVersion, string zipFullName);
        void UploadBatchSession();
        void CloseBatchSession(string sessionReferenceNumber);
    }
}
