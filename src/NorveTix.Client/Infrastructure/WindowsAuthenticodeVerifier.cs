/*
 * Checks a file's Authenticode signature through WinVerifyTrust and, when the check passes, reads
 * the subject of the signer certificate. The file path and a file-info structure are copied to
 * unmanaged memory and pointed to from a WinTrustData passed by reference. Both blocks are freed
 * in the finally block whatever the outcome. A non-Windows system, a nonzero status or a
 * CryptographicException each give a failed result with a message and no subject.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorveTix.Client.Infrastructure;

/// <summary>
/// WinVerifyTrust with the generic Authenticode policy, no UI, and revocation checked for the
/// whole chain except the root. Other systems have no Authenticode check: the file is untrusted.
/// </summary>
internal sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// Passed as the action identifier; the DllImport marshals it as a pointer to the GUID.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public AuthenticodeVerificationResult Verify(string filePath)
    {
        // Checked before any allocation, so nothing needs freeing on other systems.
        if (!OperatingSystem.IsWindows()) return new AuthenticodeVerificationResult(false, null, "Authenticode verification needs Windows.");
        // The structure holds only this pointer, so the string must stay allocated until
        // WinVerifyTrust returns; the finally block frees it afterwards.
        var path = Marshal.StringToHGlobalUni(filePath);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // fDeleteOld is false because the newly allocated block holds no earlier structure to
            // release.
            Marshal.StructureToPtr(new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path }, fileInfo, false);
            // WTD_UI_NONE, WTD_REVOKE_WHOLECHAIN, WTD_CHOICE_FILE, WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT.
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = fileInfo, ProviderFlags = 0x80 };
            var status = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            // Any nonzero status fails and is shown as eight hex digits; for example, a status of
            // -1 prints as 0xFFFFFFFF.
            if (status != 0) return new AuthenticodeVerificationResult(false, null, $"WinVerifyTrust returned 0x{status:X8}.");
            // X509CertificateLoader has no counterpart that reads the signer of a signed file.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(filePath);
#pragma warning restore SYSLIB0057
            // Subject is read before the using declaration disposes the certificate at the end of
            // the scope.
            return new AuthenticodeVerificationResult(true, signer.Subject, null);
        }
        catch (CryptographicException exception)
        {
            // Only cryptographic errors become a failed result; any other exception propagates
            // after the finally block has freed the memory.
            return new AuthenticodeVerificationResult(false, null, exception.Message);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(path);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout, with Size set from Marshal.SizeOf, gives the native code the field order
    /// and the size it expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// WINTRUST_DATA, field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }
}
