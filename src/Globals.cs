using WeldeRia.MK.KSeF.Exceptions;
using WeldeRia.MK.KSeF.Model.V2;
using System;
using System.Net;
using Exception = System.Exception;

/// <summary>
/// State shared by the entry points: the Api instance made by SelectEnvironment, the last-error
/// slots read by the GetLast* calls, and the lists cached for the Read* calls.
/// </summary>
internal static class Globals
{
    internal static WeldeRia.MK.KSeF.V2.Api? api;
    internal static Exception? lastException;
    internal static WebException? lastWebException;
    internal static KSeFException? lastKSeFException;
    internal static SessionInvoice[]? sessionInvoices;
    internal static InvoiceSummary[]? invoiceSummary;
}
