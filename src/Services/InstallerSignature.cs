/*
 * Checks a file's Authenticode signature through the Windows trust API and, when verification
 * succeeds, returns the subject name of the first signer's certificate. TrustedSubject fills the
 * native TrustData and TrustFile blocks and calls WinVerifyTrust. It then walks from the kept
 * state data to the provider data, the signer and the certificate. A nonzero verification result
 * or a missing pointer at any step yields null. The finally block closes any kept verification
 * state and frees the unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Garbenia.Services;

internal static class InstallerSignature
{
    internal const string ExpectedPublisherSubject = "CN=Contoso Labs LLC, O=Contoso Labs LLC, L=Example City, S=Example Province, C=CA";
    private static readonly Guid Authenticode = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    internal static string? TrustedSubject(string path)
    {
        // The path and the TrustFile block sit in unmanaged memory because TrustData points at
        // them, and both are freed in finally.
        IntPtr nativePath = Marshal.StringToCoTaskMemUni(path);
        IntPtr nativeFile = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = nativeFile, StateAction = 1, ProviderFlags = 0x80 };
        try
        {
            Marshal.StructureToPtr(new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = nativePath }, nativeFile, false);
            // The helper calls below read the signer chain from the state data this call leaves in
            // data.State.
            if (WinVerifyTrust(new IntPtr(-1), in Authenticode, ref data) != 0) return null;
            var provider = WTHelperProvDataFromStateData(data.State);
            if (provider == IntPtr.Zero) return null;
            var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) return null;
            var cert = WTHelperGetProvCertFromChain(signer, 0);
            if (cert == IntPtr.Zero) return null;
            // Only the leading size and certificate context fields of the provider certificate
            // record are mapped and read.
            var value = Marshal.PtrToStructure<ProviderCertHeader>(cert);
            using var certificate = new X509Certificate2(value.Context);
            return certificate.Subject;
        }
        finally
        {
            // Calling again with StateAction set to 2 releases the state that the first
            // verification call kept open.
            if (data.State != IntPtr.Zero) { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), in Authenticode, ref data); }
            Marshal.FreeHGlobal(nativeFile); Marshal.FreeCoTaskMem(nativePath);
        }
    }

    [StructLayout(LayoutKind.Sequential)] private struct TrustData { public int Size; public IntPtr PolicyData, ClientData; public int UiChoice, RevocationChecks, UnionChoice; public IntPtr File; public int StateAction; public IntPtr State; public IntPtr Url; public int ProviderFlags; public int UiContext; public IntPtr SignatureSettings; }
    [StructLayout(LayoutKind.Sequential)] private struct TrustFile { public int Size; public IntPtr Path, Handle, KnownSubject; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderCertHeader { public int Size; public IntPtr Context; }
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, in Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, int index, bool counterSigner, int counterIndex);
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, int index);
}
