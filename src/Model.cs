/*
 * Data classes that mirror the JSON bodies of the KSeF API 2.0. They cover the reference number
 * returned when a session opens or an invoice is sent, the status objects of sessions and
 * invoices, the invoice lists of a session, invoice metadata with its form code, metadata query
 * filters with their date range, and the error body. Every property is a nullable string or a
 * number, and dates are held as strings without parsing. DateRange's constructor is the only
 * member with code.
 */
namespace WeldeRia.MK.KSeF.Model.V2
{
    public class OpenOnlineSessionResponse
    {
        public string? ReferenceNumber { get; set; }
    }


    public class SendInvoiceResponse
    {
        public string? ReferenceNumber { get; set; }
    }


    /// <summary>
    /// The status object of a session, an invoice or an authentication.
    /// </summary>
    public class StatusInfo
    {
        public int Code { get; set; }
        public string? Description { get; set; }
    }


    public class SessionStatusResponse
    {
        public StatusInfo? Status { get; set; }
    }


    public class SessionInvoice
    {
        public int OrdinalNumber { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? KsefNumber { get; set; }
        public string? ReferenceNumber { get; set; }
        public string? InvoiceHash { get; set; }
        public string? InvoicingDate { get; set; }
        public StatusInfo? Status { get; set; }
    }


    public class FormCode
    {
        public string? SystemCode { get; set; }
        public string? SchemaVersion { get; set; }
        public string? Value { get; set; }
    }


    public class InvoiceSummary
    {
        public string? KsefNumber { get; set; }
        public string? InvoicingDate { get; set; }
        public string? InvoiceHash { get; set; }
        public FormCode? FormCode { get; set; }
    }


    public class DateRange
    {
        public string? DateType { get; set; }
        public string? From { get; set; }
        public string? To { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so a caller must pass all three values. Note that
        /// the parameter order (from, to, dateType) differs from the order in which the properties
        /// are declared.
        /// </summary>
        public DateRange(string? from, string? to, string? dateType)
        {
            From = from;
            To = to;
            DateType = dateType;
        }
    }


    public class InvoiceQueryFilters
    {
        public string? SubjectType { get; set; }
        public DateRange? DateRange { get; set; }
    }


    /// <summary>
    /// KSeF's error body, the "exception" object of its 400 answers.
    /// </summary>
    public class Exception
    {
        /// <summary>
        /// Inside this namespace the unqualified name Exception means this class rather than
        /// System.Exception. Code here that needs the system type must write System.Exception.
        /// </summary>
        public ExceptionDetail[]? ExceptionDetailList { get; set; }
        public string? ReferenceNumber { get; set; }
        public string? ServiceCode { get; set; }
        public string? ServiceCtx { get; set; }
        public string? ServiceName { get; set; }
        public string? Timestamp { get; set; }
    }


    public class ExceptionDetail
    {
        public int ExceptionCode { get; set; }
        public string? ExceptionDescription { get; set; }
    }
}
