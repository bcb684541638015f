/*
 * Exposes the KSeF client API to unmanaged callers as flat functions that take zero-terminated
 * byte strings and raw pointers and return integer status codes. SelectEnvironment must run first,
 * because it creates the shared Globals.api instance that every other operation casts to one of
 * its interfaces (IAuth, IOnlineSession, ISession, IInvoices, IQrCodes, IBatchSession). List
 * results are fetched in two steps: GetSessionInvoices or QueryInvoicesMetadata stores an array in
 * Globals, then ReadSessionInvoice or ReadInvoiceSummary copies one element per call into caller
 * buffers. Every operation wrapper clears the three last-error globals on entry and fills at most
 * one of them on failure, and the GetLast readers report that stored error without clearing it.
 * Text results go back through ExportString, which copies ANSI text into buffers owned by the
 * caller.
 */
using WeldeRia.MK.KSeF.Exceptions;
using WeldeRia.MK.KSeF.Interfaces.V2;
using WeldeRia.MK.KSeF.Model.V2;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Exception = System.Exception;

/// <summary>
/// Status codes shared by every operation wrapper: 0 success, 1 for a WebException or any other
/// unexpected exception (kept in lastWebException or lastException), 2 an index outside a stored
/// array, 3 a null, empty or false result from the API, 6 abort or dialog cancel, 7 any other
/// KSeFException (kept in lastKSeFException), 8 timeout, 9 service unavailable, 10 access token
/// required, 11 authentication token required, 12 refresh token required. Codes 6 and 8 to 12 store
/// no exception, so the GetLast readers return 3 after them.
/// </summary>
internal class ApiExports
{
    /// <summary>
    /// Binds the C runtime's bounded string copy; size is the destination capacity in bytes
    /// including the terminating zero, and strcpy_s copies only when the source plus its terminator
    /// fits in that many bytes.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcpy_s", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcpy_s(sbyte* destination, uint size, sbyte* source);


    /// <summary>
    /// Copies text as ANSI into stringDestination, taking the capacity from the buffer itself: it
    /// counts the bytes before the first zero byte. A caller must therefore pass a buffer
    /// pre-filled with non-zero bytes over its usable length; for example 256 spaces followed by a
    /// zero give size 256, so up to 255 characters plus the terminator are accepted. Any managed
    /// exception inside is discarded, so the method never throws and its caller cannot tell whether
    /// anything was copied.
    /// </summary>
    internal static unsafe void ExportString(
        string? @string,
        sbyte* stringDestination)
    {
        // Null and empty strings write nothing, so the buffer keeps its previous contents instead
        // of becoming an empty string.
        if (!string.IsNullOrEmpty(@string))
        {
            try
            {
                sbyte* s;
                // StringToHGlobalAnsi allocates unmanaged memory holding the ANSI form of the
                // string; the inner finally releases it even if the copy step throws.
                sbyte* pointer = (sbyte*)Marshal.StringToHGlobalAnsi(@string).ToPointer();
                try
                {
                    s = stringDestination;
                    // The scan stops at the first zero byte, so a buffer whose first byte is
                    // already zero yields size 0 and leaves nothing that strcpy_s can fill.
                    while (*s != '\0')
                        s++;
                    // Pointer subtraction gives the byte count; a destination holding "XXXX" then
                    // a zero gives 4.
                    int size = (int)(s - stringDestination);
                    // With that size of 4, only a source of at most 3 ANSI bytes fits beside the
                    // terminator.
                    strcpy_s(stringDestination, (uint)size, pointer);
                }
                finally
                {
                    // FreeHGlobal is the release that matches the StringToHGlobalAnsi allocation
                    // and runs whether or not strcpy_s copied anything.
                    Marshal.FreeHGlobal((IntPtr)pointer);
                }
            }
            catch (Exception)
            {
            }
        }
    }


    /// <summary>
    /// Same copy as the two-argument overload, but the string is first shortened to at most
    /// maxLength - 1 characters; the pre-filled length of the buffer still bounds strcpy_s, so both
    /// limits apply at once.
    /// </summary>
    internal static unsafe void ExportString(
        string? @string,
        sbyte* stringDestination,
        int maxLength)
    {
        // As in the other overload, null or empty input leaves the buffer as it was.
        if (!string.IsNullOrEmpty(@string))
        {
            try
            {
                // With maxLength 64, a 70-character string and a 64-character string are both cut
                // to 63, while a 63-character one passes unchanged, leaving room for the
                // terminator in a 64-byte field. The count is in UTF-16 characters; on a multibyte
                // ANSI code page the converted bytes can outnumber them. A maxLength of 0 or less
                // makes Substring throw, which the catch swallows, so nothing is written.
                if (@string!.Length >= maxLength)
                    @string = @string.Substring(0, maxLength - 1);
                sbyte* s;
                // The conversion runs on the possibly shortened string, so only the kept
                // characters are allocated and copied.
                sbyte* pointer = (sbyte*)Marshal.StringToHGlobalAnsi(@string).ToPointer();
                try
                {
                    s = stringDestination;
                    // The destination length is measured again here, independent of maxLength.
                    while (*s != '\0')
                        s++;
                    int size = (int)(s - stringDestination);
                    // The strcpy_s result is not looked at; the method returns normally either
                    // way.
                    strcpy_s(stringDestination, (uint)size, pointer);
                }
                finally
                {
                    // Released on every path out of the inner try, including when strcpy_s leaves
                    // the buffer unfilled.
                    Marshal.FreeHGlobal((IntPtr)pointer);
                }
            }
            catch (Exception)
            {
            }
        }
    }


    /// <summary>
    /// Writes value through the pointer; both the parameter and the target are 32-bit ints, so it
    /// behaves exactly like ExportInt.
    /// </summary>
    internal static unsafe void ExportLong(
        int value,
        int* valueDestination)
    {
        *valueDestination = value;
    }


    /// <summary>
    /// Writes value through the pointer with no conversion; valueDestination must point to at least
    /// four writable bytes.
    /// </summary>
    internal static unsafe void ExportInt(
        int value,
        int* valueDestination)
    {
        *valueDestination = value;
    }


    /// <summary>
    /// Converts an amount to hundredths, rounding halves away from zero. For example, 12.345
    /// becomes 1234.5, which rounds to 1235, and -0.01 becomes -1. Results beyond the int range
    /// are not guarded.
    /// </summary>
    internal static unsafe void ExportAmount(
        float value,
        int* valueDestination)
    {
        *valueDestination = (int)Math.Round(value * 100d, MidpointRounding.AwayFromZero);
    }


    /// <summary>
    /// Converts the decimal to double before scaling by 100 and rounds halves away from zero; for
    /// example 0.125m becomes 12.5 and then 13, and -0.125m becomes -13. The range rule of the
    /// float overload applies here as well.
    /// </summary>
    internal static unsafe void ExportAmount(
        decimal value,
        int* valueDestination)
    {
        *valueDestination = (int)Math.Round((double)value * 100d, MidpointRounding.AwayFromZero);
    }


    /// <summary>
    /// Creates a new Api for the given environment and identifier and puts it in Globals.api, so
    /// every later call works against it; whatever the earlier instance held is no longer reachable
    /// through Globals. This is the one call that makes Globals.api non-null, so it must come
    /// before all other operations.
    /// </summary>
    internal static unsafe Int32 SelectEnvironment(
        sbyte* environment,
        sbyte* identifier)
    {
        // These locals only mirror the values copied into Globals; callers can read the Globals
        // copies alone.
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? environment1 = null;
        string? identifier1 = null;

        // Clearing all three at entry ties the GetLast readers to this call: after a success each
        // of them returns 3, and after a failure at most one is set.
        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // new string(sbyte*) reads the caller's bytes up to the first zero byte.
            environment1 = new string(environment);
            identifier1 = new string(identifier);
            // If the constructor throws, the assignment is skipped and Globals.api keeps the
            // previous instance, or stays null on a first call.
            Globals.api = new WeldeRia.MK.KSeF.V2.Api(environment1, identifier1);

            // 0 is returned only after the new instance is stored.
            return 0;
        }
        catch (AbortException)
        {
            // The remaining catch clauses map exceptions to codes as listed on the class; those
            // returning 6 and 8 to 12 keep nothing for the GetLast readers.
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            // C# tests catch clauses top to bottom, so the five specific exception types are
            // matched before this general KSeFException clause and TimeoutException before the
            // final Exception clause. Only this clause and the two returning 1 record the
            // exception, so GetLastKSeFException has data only after code 7.
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            // A WebException also yields 1 but lands in lastWebException rather than
            // lastException, so a caller seeing 1 has to try both GetLastWebException and
            // GetLastException.
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            // A timeout returns 8 and is not stored, so GetLastException gives 3 afterwards.
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            // This last clause catches everything not matched above, so no managed exception
            // crosses into the unmanaged caller.
            return 1;
        }
    }


    /// <summary>
    /// Sets the Diagnostics flag on the current Api. The bool arrives as one byte
    /// (UnmanagedType.U1), where zero means false and any other value true.
    /// </summary>
    internal static Int32 SetDiagnostics(
        [MarshalAs(UnmanagedType.U1)] bool isDiagnostics)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // The null-forgiving operator only silences the compiler; before SelectEnvironment
            // this access throws NullReferenceException, which the final clause turns into 1 with
            // lastException set.
            Globals.api!.Diagnostics = isDiagnostics;

            // Success means only that the property was assigned; nothing is sent.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            // The NullReferenceException from a missing Api ends up here and is readable through
            // GetLastException.
            return 1;
        }
    }


    /// <summary>
    /// Sets the ForceProxy flag on the current Api, with the same one-byte bool marshalling and the
    /// same requirement that SelectEnvironment ran first.
    /// </summary>
    internal static Int32 ForceProxy(
        [MarshalAs(UnmanagedType.U1)] bool forceProxy)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // Assigns the flag on the instance now in Globals.api; with no instance the call ends
            // in code 1.
            Globals.api!.ForceProxy = forceProxy;

            // 0 confirms only the assignment.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Lets the user pick a signing certificate in a dialog and then authenticates the identifier
    /// with it through IAuth.XadesAuth. The picker repeats until the user cancels (code 6) or
    /// accepts a certificate after confirming any warnings about it. A false result from the API
    /// gives 3.
    /// </summary>
    internal static unsafe Int32 XadesAuth(
        sbyte* identifier)
    {
        // selectedCertificate is filled only after the loop has ended with an accepted choice.
        X509Certificate2? selectedCertificate = null;
        XAdES.SelectCertificate? selectCertificate = null;
        Form? parentForm = null;
        DialogResult dialogResult;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? identifier1 = null;

        // The error globals are cleared before any dialog is shown, so a cancelled picker leaves
        // them all empty.
        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // Each pass builds a fresh dialog and owner form, because both are disposed right
            // after their single ShowDialog.
            while (true)
            {
                selectCertificate = new XAdES.SelectCertificate(true, null);
                // An empty maximized, topmost form serves as owner so the modal picker comes up in
                // front of other windows when called from an unmanaged host.
                parentForm = new Form();
                parentForm.WindowState = FormWindowState.Maximized;
                parentForm.TopMost = true;
                parentForm.TopLevel = true;
                // ShowDialog blocks until the user closes the picker.
                dialogResult = selectCertificate.ShowDialog(parentForm);
                // The choice stays readable on the disposed dialog.
                selectCertificate.Dispose();
                // The owner form is released at once; it has no role after the dialog closes.
                parentForm.Dispose();
                // Only Cancel ends the method here; any other dialog result goes on to the
                // certificate checks.
                if (dialogResult == DialogResult.Cancel)
                    return 6;
                // When the chain of the chosen certificate did not verify, a Yes/No question asks
                // whether to use it anyway; No returns to the picker instead of ending the call.
                if (!selectCertificate.SelectedCertificateVerified && MessageBox.Show("Wybrano certyfikat z nieprawidłową ścieżką.\n\nCzy jesteś pewien, że chcesz skorzystać z tego podpisu?", "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    continue;
                // The same question follows for a certificate outside its validity period; with
                // both problems the user answers twice, and No to either starts the selection
                // over.
                if (!selectCertificate.SelectedCertificateDateValid && MessageBox.Show("Wybrano certyfikat z niewłaściwym okresem ważności.\n\nCzy jesteś pewien, że chcesz skorzystać z tego podpisu?", "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    continue;
                // Reached only with a certificate that passed both checks or was confirmed by the
                // user.
                break;
            }
            selectedCertificate = selectCertificate.SelectedCertificate;

            // The identifier buffer is read only after a certificate is accepted, so a cancel
            // never touches it.
            identifier1 = new string(identifier);
            // A false result means authentication was refused without an exception and yields 3.
            if (!((IAuth)Globals.api!).XadesAuth(identifier1, selectedCertificate))
                return 3;

            return 0;
        }
        catch (AbortException)
        {
            // An AbortException raised by the API also returns 6, so this code does not tell a
            // user cancel from an abort.
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Authenticates without any dialog, passing the identifier, a PEM certificate path, a PEM path
    /// to the encrypted private key and its password to the four-string XadesAuth overload of
    /// IAuth. As in the interactive version, false gives 3 and exceptions map to the shared codes.
    /// </summary>
    internal static unsafe Int32 KsefCertificateAuth(
        sbyte* identifier,
        sbyte* certPemPath,
        sbyte* encryptedKeyPemPath,
        sbyte* keyPassword)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? identifier1 = null;
        string? certPemPath1 = null;
        string? encryptedKeyPemPath1 = null;
        string? keyPassword1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // All four buffers are read as zero-terminated byte strings before the API is called,
            // so every pointer must be valid even when the value is empty.
            identifier1 = new string(identifier);
            certPemPath1 = new string(certPemPath);
            encryptedKeyPemPath1 = new string(encryptedKeyPemPath);
            // The password exists from here on as an ordinary managed string.
            keyPassword1 = new string(keyPassword);
            // Missing or unreadable files surface through whatever the API throws, which the catch
            // clauses then map.
            if (!((IAuth)Globals.api!).XadesAuth(identifier1, certPemPath1, encryptedKeyPemPath1, keyPassword1))
                return 3;

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Authenticates the identifier with a KSeF token through IAuth.KsefTokenAuth; false gives 3.
    /// </summary>
    internal static unsafe Int32 KsefTokenAuth(
        sbyte* identifier,
        sbyte* token)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? identifier1 = null;
        string? token1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            identifier1 = new string(identifier);
            // The token is read up to its first zero byte, like every other input string.
            token1 = new string(token);
            if (!((IAuth)Globals.api!).KsefTokenAuth(identifier1, token1))
                return 3;

            // 0 means the API accepted the token.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Writes 1 or 0 to the target according to IAuth.IsAuthenticated. On any failure the target is
    /// not written, so the caller must check the return code before reading it.
    /// </summary>
    internal static unsafe Int32 IsAuthenticated(
        Int32* isAuthenticated)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            *isAuthenticated = ((IAuth)Globals.api!).IsAuthenticated() ? 1 : 0;

            // Both 1 and 0 in the target come with return code 0; the answer is in the target, not
            // in the status.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Ends the authentication session through IAuth.TerminateAuthSession; there are no outputs, so
    /// the return code is the only result.
    /// </summary>
    internal static Int32 TerminateAuthSession()
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            ((IAuth)Globals.api!).TerminateAuthSession();

            // 0 means the call returned without an exception.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Opens an interactive session for the given system code and schema version and returns its
    /// reference number, shortened to 63 characters by the 64-byte limit, in
    /// sessionReferenceNumber.
    /// </summary>
    internal static unsafe Int32 OpenOnlineSession(
        sbyte* systemCode,
        sbyte* schemaVersion,
        sbyte* sessionReferenceNumber)
    {
        OpenOnlineSessionResponse? openOnlineSessionResponse = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? systemCode1 = null;
        string? schemaVersion1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            systemCode1 = new string(systemCode);
            schemaVersion1 = new string(schemaVersion);
            // The response is asked for through the IOnlineSession view of the shared Api.
            openOnlineSessionResponse = ((IOnlineSession)Globals.api!).OpenOnlineSession(systemCode1, schemaVersion1);
            // A null response gives 3 and leaves the output buffer unchanged.
            if (openOnlineSessionResponse == null)
                return 3;

            // The exported reference number is what SendOnlineSessionInvoice and
            // CloseOnlineSession later take as their session argument.
            ExportString(openOnlineSessionResponse.ReferenceNumber, sessionReferenceNumber, 64);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Reads an invoice file and sends its text in the given online session, returning the invoice
    /// reference number (up to 63 characters) in invoiceReferenceNumber.
    /// </summary>
    internal static unsafe Int32 SendOnlineSessionInvoice(
        sbyte* sessionReferenceNumber,
        sbyte* path,
        sbyte* invoiceReferenceNumber)
    {
        SendInvoiceResponse? sendInvoiceResponse = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;
        string? path1 = null;
        string? @string = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            path1 = new string(path);
            // File.ReadAllText picks the encoding from a byte order mark and otherwise reads
            // UTF-8; a missing or unreadable file throws, which ends in code 1 with lastException
            // set.
            @string = File.ReadAllText(path1);
            sendInvoiceResponse = ((IOnlineSession)Globals.api!).SendOnlineSessionInvoice(sessionReferenceNumber1, @string);
            // A null response gives 3 and leaves the reference buffer unchanged.
            if (sendInvoiceResponse == null)
                return 3;

            // This reference number together with the session reference is the pair
            // GetSessionInvoice and GetUpo take.
            ExportString(sendInvoiceResponse.ReferenceNumber, invoiceReferenceNumber, 64);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Closes the online session named by the reference number through
    /// IOnlineSession.CloseOnlineSession; the return code is the only result.
    /// </summary>
    internal static unsafe Int32 CloseOnlineSession(
        sbyte* sessionReferenceNumber)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            ((IOnlineSession)Globals.api!).CloseOnlineSession(sessionReferenceNumber1);

            // 0 means the close request returned without an exception.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Fetches the status of a session and writes its numeric code to statusCode and its
    /// description, up to 63 characters, to statusDescription.
    /// </summary>
    internal static unsafe Int32 GetSessionStatus(
        sbyte* sessionReferenceNumber,
        Int32* statusCode,
        sbyte* statusDescription)
    {
        SessionStatusResponse? sessionStatusResponse = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            sessionStatusResponse = ((ISession)Globals.api!).GetSessionStatus(sessionReferenceNumber1);
            // A missing response or missing Status gives 3 with neither output written.
            if (sessionStatusResponse == null || sessionStatusResponse.Status == null)
                return 3;

            *statusCode = sessionStatusResponse.Status.Code;
            // The code is written before the description, so both are set on success; the
            // description is cut at 63 characters.
            ExportString(sessionStatusResponse.Status.Description, statusDescription, 64);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Fetches the invoices of a session and stores the array in Globals.sessionInvoices for
    /// ReadSessionInvoice to index; nothing is copied to the caller here.
    /// </summary>
    internal static unsafe Int32 GetSessionInvoices(
        sbyte* sessionReferenceNumber)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            // If the call throws, the assignment is skipped and any array stored by an earlier
            // call stays readable.
            Globals.sessionInvoices = ((ISession)Globals.api!).GetSessionInvoices(sessionReferenceNumber1);

            // 0 is returned even when the API returns null or an empty array; the following reads
            // then give 1 or 2.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Copies one entry of the array stored by GetSessionInvoices into the output pointers; callers
    /// walk index from 0 until the result is 2.
    /// </summary>
    internal static unsafe Int32 ReadSessionInvoice(
        Int32 index,
        Int32* ordinalNumber,
        sbyte* invoiceReferenceNumber,
        sbyte* invoiceNumber,
        sbyte* invoiceHash,
        sbyte* invoicingDate,
        sbyte* ksefNumber,
        Int32* statusCode,
        sbyte* statusDescription)
    {
        SessionInvoice? sessionInvoice = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // For an array of 3 entries, indexes 0 to 2 are read and 3 or -1 give 2; if no array
            // was ever stored, the Length access throws and the result is 1.
            if (index >= 0 && index < Globals.sessionInvoices!.Length)
            {
                sessionInvoice = Globals.sessionInvoices[index];
                *ordinalNumber = sessionInvoice.OrdinalNumber;
                ExportString(sessionInvoice.KsefNumber, ksefNumber, 64);
                ExportString(sessionInvoice.ReferenceNumber, invoiceReferenceNumber, 64);
                ExportString(sessionInvoice.InvoiceNumber, invoiceNumber, 64);
                // The hash field allows up to 127 characters.
                ExportString(sessionInvoice.InvoiceHash, invoiceHash, 128);
                // The date field allows 10 characters; a longer value keeps its first 10.
                ExportString(sessionInvoice.InvoicingDate, invoicingDate, 11);
                *statusCode = sessionInvoice.Status!.Code;
                // The description is the longest field, up to 2047 characters, provided the
                // caller's buffer is pre-filled at least that far.
                ExportString(sessionInvoice.Status.Description, statusDescription, 2048);

                return 0;
            }

            // 2 marks an index outside the stored array, including any negative index.
            return 2;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Fetches one invoice of a session by its reference number and fills the outputs directly.
    /// Here invoiceReferenceNumber is an input and referenceNumber is the output for the returned
    /// reference, and the outputs come in a different order from ReadSessionInvoice.
    /// </summary>
    internal static unsafe Int32 GetSessionInvoice(
        sbyte* sessionReferenceNumber,
        sbyte* invoiceReferenceNumber,
        sbyte* invoiceNumber,
        sbyte* invoiceHash,
        sbyte* ksefNumber,
        sbyte* referenceNumber,
        Int32* statusCode,
        sbyte* statusDescription,
        sbyte* invoicingDate)
    {
        SessionInvoice? sessionInvoice = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;
        string? invoiceReferenceNumber1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            invoiceReferenceNumber1 = new string(invoiceReferenceNumber);
            // The lookup goes through ISession with both references as read from the caller's
            // buffers.
            sessionInvoice = ((ISession)Globals.api!).GetSessionInvoice(sessionReferenceNumber1, invoiceReferenceNumber1);
            // A null result gives 3 with no output written.
            if (sessionInvoice == null)
                return 3;

            ExportString(sessionInvoice.KsefNumber, ksefNumber, 64);
            ExportString(sessionInvoice.ReferenceNumber, referenceNumber, 64);
            ExportString(sessionInvoice.InvoiceNumber, invoiceNumber, 64);
            ExportString(sessionInvoice.InvoiceHash, invoiceHash, 128);
            // The date is limited to 10 characters, as in ReadSessionInvoice.
            ExportString(sessionInvoice.InvoicingDate, invoicingDate, 11);
            *statusCode = sessionInvoice.Status!.Code;
            // If Status is null, the outputs above are already written when the exception ends the
            // call with 1.
            ExportString(sessionInvoice.Status.Description, statusDescription, 2048);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Fetches the UPO for an invoice of a session and saves its text to the file path given in
    /// upo.
    /// </summary>
    internal static unsafe Int32 GetUpo(
        sbyte* sessionReferenceNumber,
        sbyte* invoiceReferenceNumber,
        sbyte* upo)
    {
        string? str;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;
        string? invoiceReferenceNumber1 = null;
        string? path = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            invoiceReferenceNumber1 = new string(invoiceReferenceNumber);
            path = new string(upo);
            str = ((ISession)Globals.api!).GetUpo(sessionReferenceNumber1, invoiceReferenceNumber1);
            // Null or empty text gives 3 and no file is created or changed.
            if (string.IsNullOrEmpty(str))
                return 3;

            // File.WriteAllText creates or overwrites the file and writes UTF-8 without a byte
            // order mark; an invalid path or denied access ends in code 1.
            File.WriteAllText(path, str);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Downloads an invoice by its KSeF number and saves the text to the file path given in
    /// invoice.
    /// </summary>
    internal static unsafe Int32 GetInvoice(
        sbyte* ksefNumber,
        sbyte* invoice)
    {
        string? str;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? ksefNumber1 = null;
        string? path = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            ksefNumber1 = new string(ksefNumber);
            path = new string(invoice);
            str = ((IInvoices)Globals.api!).GetInvoice(ksefNumber1);
            // Null or empty text gives 3 and leaves the target file untouched.
            if (string.IsNullOrEmpty(str))
                return 3;

            // An existing file at the path is replaced.
            File.WriteAllText(path, str);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Queries invoice metadata for a subject type and a date range and stores the result in
    /// Globals.invoiceSummary for ReadInvoiceSummary to index.
    /// </summary>
    internal static unsafe Int32 QueryInvoicesMetadata(
        sbyte* subjectType,
        sbyte* from,
        sbyte* to)
    {
        InvoiceQueryFilters? invoiceQueryFilters = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? from1 = null;
        string? to1 = null;
        string? subjectType1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            from1 = new string(from);
            to1 = new string(to);
            // from, to and the subject type pass on as given strings; nothing here parses or
            // checks them.
            subjectType1 = new string(subjectType);
            invoiceQueryFilters = new InvoiceQueryFilters();
            invoiceQueryFilters.SubjectType = subjectType1;
            // The third DateRange argument is fixed to "Issue", so callers cannot choose another
            // kind of date.
            invoiceQueryFilters.DateRange = new DateRange(from1, to1, "Issue");
            // On an exception the assignment is skipped and any earlier result stays readable.
            Globals.invoiceSummary = ((IInvoices)Globals.api!).QueryInvoicesMetadata(invoiceQueryFilters);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Copies one entry of the array stored by QueryInvoicesMetadata into four output buffers;
    /// callers walk index from 0 until the result is 2.
    /// </summary>
    internal static unsafe Int32 ReadInvoiceSummary(
        Int32 index,
        sbyte* invoiceHash,
        sbyte* invoicingDate,
        sbyte* ksefNumber,
        sbyte* schemaVersion)
    {
        InvoiceSummary? invoiceSummary = null;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            // Same rule as ReadSessionInvoice: outside the array gives 2, and no stored array
            // gives 1 through the exception path.
            if (index >= 0 && index < Globals.invoiceSummary!.Length)
            {
                invoiceSummary = Globals.invoiceSummary[index];
                ExportString(invoiceSummary.InvoiceHash, invoiceHash, 128);
                ExportString(invoiceSummary.InvoicingDate, invoicingDate, 11);
                // The KSeF number field here allows 35 characters, against 63 in
                // ReadSessionInvoice.
                ExportString(invoiceSummary.KsefNumber, ksefNumber, 36);
                // The schema version allows 11 characters; a null FormCode throws after the first
                // three outputs were written, and the call returns 1.
                ExportString(invoiceSummary.FormCode!.SchemaVersion, schemaVersion, 12);

                return 0;
            }

            return 2;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Asks IQrCodes for the verification URL of an invoice hash and issue date and copies it into
    /// url.
    /// </summary>
    internal static unsafe Int32 BuildInvoiceVerificationUrl(
        sbyte* invoiceHash,
        sbyte* issueDate,
        sbyte* url)
    {
        string? str;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? invoiceHash1 = null;
        string? issueDate1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            invoiceHash1 = new string(invoiceHash);
            issueDate1 = new string(issueDate);
            str = ((IQrCodes)Globals.api!).BuildInvoiceVerificationUrl(invoiceHash1, issueDate1);
            // The unbounded overload is used, so the capacity comes only from the pre-filled
            // buffer; a URL that does not fit is not copied, yet the result stays 0.
            ExportString(str, url);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Asks IQrCodes for a certificate verification URL built from an invoice hash, a PEM
    /// certificate path, an encrypted key PEM path and its password, and copies it into url.
    /// </summary>
    internal static unsafe Int32 BuildCertificateVerificationUrl(
        sbyte* invoiceHash,
        sbyte* certPemPath,
        sbyte* encryptedKeyPemPath,
        sbyte* keyPassword,
        sbyte* url)
    {
        string? str;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? invoiceHash1 = null;
        string? certPemPath1 = null;
        string? encryptedKeyPemPath1 = null;
        string? keyPassword1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            invoiceHash1 = new string(invoiceHash);
            certPemPath1 = new string(certPemPath);
            encryptedKeyPemPath1 = new string(encryptedKeyPemPath);
            keyPassword1 = new string(keyPassword);
            str = ((IQrCodes)Globals.api!).BuildCertificateVerificationUrl(invoiceHash1, certPemPath1, encryptedKeyPemPath1, keyPassword1);
            // As in BuildInvoiceVerificationUrl, a null or empty URL or one too long for the
            // buffer leaves it unchanged while the result stays 0.
            ExportString(str, url);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Opens a batch session for the system code, schema version and ZIP file path and copies the
    /// returned session reference number into sessionReferenceNumber.
    /// </summary>
    internal static unsafe Int32 OpenBatchSession(
        sbyte* systemCode,
        sbyte* schemaVersion,
        sbyte* zipFullName,
        sbyte* sessionReferenceNumber)
    {
        string? str;
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? systemCode1 = null;
        string? schemaVersion1 = null;
        string? path = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            systemCode1 = new string(systemCode);
            schemaVersion1 = new string(schemaVersion);
            path = new string(zipFullName);
            // The ZIP path goes to the API as given; this wrapper does not open or check the file.
            str = ((IBatchSession)Globals.api!).OpenBatchSession(systemCode1, schemaVersion1, path);
            // Only null gives 3; an empty reference still returns 0 with nothing written.
            if (str == null)
                return 3;

            // The unbounded overload is used, so the buffer's pre-filled length alone limits the
            // copied reference.
            ExportString(str, sessionReferenceNumber);

            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Uploads the batch through IBatchSession.UploadBatchSession with no arguments, so it works on
    /// whatever the Api instance keeps from the preceding OpenBatchSession; call it between
    /// OpenBatchSession and CloseBatchSession.
    /// </summary>
    internal static Int32 UploadBatchSession()
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            ((IBatchSession)Globals.api!).UploadBatchSession();

            // 0 means the upload call returned without an exception.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Closes the batch session named by the reference number through
    /// IBatchSession.CloseBatchSession; the return code is the only result.
    /// </summary>
    internal static unsafe Int32 CloseBatchSession(
        sbyte* sessionReferenceNumber)
    {
        Exception? exception = null;
        WebException? webException = null;
        KSeFException? kSeFException = null;

        string? sessionReferenceNumber1 = null;

        Globals.lastException = null;
        Globals.lastWebException = null;
        Globals.lastKSeFException = null;

        try
        {
            sessionReferenceNumber1 = new string(sessionReferenceNumber);
            ((IBatchSession)Globals.api!).CloseBatchSession(sessionReferenceNumber1);

            // 0 means the close call returned without an exception.
            return 0;
        }
        catch (AbortException)
        {
            return 6;
        }
        catch (KSeFUnavailableException)
        {
            return 9;
        }
        catch (AuthenticationTokenRequiredException)
        {
            return 11;
        }
        catch (AccessTokenRequiredException)
        {
            return 10;
        }
        catch (RefreshTokenRequiredException)
        {
            return 12;
        }
        catch (KSeFException exception1)
        {
            kSeFException = exception1;
            Globals.lastKSeFException = kSeFException;
            return 7;
        }
        catch (WebException webException1)
        {
            webException = webException1;
            Globals.lastWebException = webException;
            return 1;
        }
        catch (TimeoutException)
        {
            return 8;
        }
        catch (Exception exception2)
        {
            exception = exception2;
            Globals.lastException = exception;
            return 1;
        }
    }


    /// <summary>
    /// Copies the message of the stored general exception into message; the stored value is not
    /// cleared, so repeated calls give the same text until the next operation resets it.
    /// </summary>
    internal static unsafe Int32 GetLastException(
        sbyte* message)
    {
        try
        {
            // 3 when the last operation stored no general exception, including after a success.
            if (Globals.lastException == null)
                return 3;

            // A NotImplementedException is reported with a fixed Polish text saying the operation
            // is not supported, copied with the unbounded overload.
            if (Globals.lastException is NotImplementedException)
                ExportString("Operacja nie jest obsługiwana", message);
            else
                ExportString(Globals.lastException.Message, message, 4096);

            return 0;
        }
        catch (Exception)
        {
            // A failure while reading returns 1 without touching any stored exception.
            return 1;
        }
    }


    /// <summary>
    /// Copies the message of the stored WebException into message, cut to 4095 characters; 3 when
    /// none is stored.
    /// </summary>
    internal static unsafe Int32 GetLastWebException(
        sbyte* message)
    {
        try
        {
            if (Globals.lastWebException == null)
                return 3;

            // The stored value stays in place for GetLastWebExceptionStatusCode.
            ExportString(Globals.lastWebException.Message, message, 4096);

            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }


    /// <summary>
    /// Reads the error details of the stored KSeFException one entry per call. For two details,
    /// index 0 fills the header fields and the first code and description, index 1 only the second
    /// code and description, and index 2 gives 2.
    /// </summary>
    internal static unsafe Int32 GetLastKSeFException(
        Int32 index,
        sbyte* referenceNumber,
        sbyte* serviceCode,
        sbyte* serviceCtx,
        sbyte* serviceName,
        sbyte* timeStamp,
        Int32* exceptionCode,
        sbyte* exceptionDescription)
    {
        WeldeRia.MK.KSeF.Model.V2.Exception? exception = null;

        try
        {
            // 3 when the last operation did not end with code 7.
            if (Globals.lastKSeFException == null)
                return 3;

            // Also 3 when the stored exception carries no Exception payload.
            if ((exception = Globals.lastKSeFException.Exception) == null)
                return 3;

            // A null ExceptionDetailList throws here, and the catch returns 1.
            if (index >= 0 && index < exception.ExceptionDetailList!.Length)
            {
                // Header fields are written only for index 0, so the caller must start at 0 to
                // receive them.
                if (index == 0)
                {
                    ExportString(exception.ReferenceNumber, referenceNumber, 256);
                    ExportString(exception.ServiceCode, serviceCode, 256);
                    ExportString(exception.ServiceCtx, serviceCtx, 256);
                    ExportString(exception.ServiceName, serviceName, 256);
                    ExportString(exception.Timestamp, timeStamp, 256);
                }
                *exceptionCode = exception.ExceptionDetailList[index].ExceptionCode;
                // Each detail description is cut to 255 characters.
                ExportString(exception.ExceptionDetailList[index].ExceptionDescription, exceptionDescription, 256);

                return 0;
            }

            return 2;
        }
        catch (Exception)
        {
            return 1;
        }
    }


    /// <summary>
    /// Writes the HTTP status code carried by the stored WebException, for example 404 for Not
    /// Found.
    /// </summary>
    internal static unsafe Int32 GetLastWebExceptionStatusCode(
        Int32* statusCode)
    {
        try
        {
            // 3 when the last operation stored no WebException.
            if (Globals.lastWebException == null)
                return 3;

            // When there is no response, such as after a failed connection, the cast of null
            // yields null and the StatusCode read throws; a response that is not an
            // HttpWebResponse makes the cast throw. Both cases end in 1.
            HttpWebResponse httpWebResponse = (HttpWebResponse)Globals.lastWebException.Response!;
            *statusCode = (Int32)httpWebResponse.StatusCode;

            return 0;
        }
        catch (Exception)
        {
            // 1 here means no HTTP status could be read, and statusCode is left unchanged.
            return 1;
        }
    }
}
