/*
 * Checks a file's Authenticode signature through the native WinVerifyTrust API and then applies a
 * publisher policy on top of the native result. The file's signer certificate must always match
 * the expected SHA-256 fingerprint. A pinned self-signed identity is accepted on success or an
 * untrusted-root result. Any other identity needs full success, must pass the PublisherTrust
 * identity check, and its verified chain root must be trusted. Native state from the verify call
 * is read for the chain, then released by a second WinVerifyTrust call with the Close action.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Flashback.Core.Services;

/// <summary>
/// Verifies native Authenticode trust and rejects valid signatures from unexpected certificates.
/// </summary>
public static class AuthenticodePublisherVerifier
{
    /// <summary>
    /// Action identifier passed to both the verify call and the closing call; the two must use the
    /// same value.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private const uint Success = 0;
    /// <summary>
    /// Only the pinned self-signed path tolerates this result; every other path requires Success.
    /// </summary>
    private const uint UntrustedRoot = unchecked((uint)0x800B0109);
    /// <summary>
    /// Together with RevocationOffline, this is mapped to UpdateRevocationUnavailableException
    /// instead of a generic validation failure.
    /// </summary>
    private const uint RevocationFailure = unchecked((uint)0x800B010E);
    private const uint RevocationOffline = unchecked((uint)0x80092013);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;

        public WinTrustFileInfo(string path)
        {
            // The native side reads Size to learn which layout it was given, so it is set from the
            // marshaled size, not the managed size.
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = path;
            FileHandle = nint.Zero;
            KnownSubject = nint.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public WinTrustUiChoice UiChoice;
        public WinTrustRevocationChecks RevocationChecks;
        public WinTrustUnionChoice UnionChoice;
        public nint FileInfo;
        public WinTrustStateAction StateAction;
        public nint StateData;
        public nint UrlReference;
        public WinTrustProviderFlags ProviderFlags;
        public uint UiContext;

        /// <summary>
        /// Every call uses no UI and whole-chain revocation checks, and passes the file through an
        /// unmanaged pointer that the caller owns and frees.
        /// </summary>
        public static WinTrustData ForFile(nint fileInfo, WinTrustStateAction stateAction)
            => new()
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WinTrustUiChoice.None,
                RevocationChecks = WinTrustRevocationChecks.WholeChain,
                UnionChoice = WinTrustUnionChoice.File,
                FileInfo = fileInfo,
                StateAction = stateAction,
                // Revocation still applies to CA certificates, but a mandatory cross-signed root that
                // was removed from the Microsoft Root Certificate Program is trusted from its preserved
                // store rather than requiring Windows to fetch an obsolete CRL from the 2024 CA cutoff.
                ProviderFlags = WinTrustProviderFlags.RevocationCheckChainExcludeRoot,
                UiContext = 0,
            };
    }

    [Flags]
    private enum WinTrustProviderFlags : uint
    {
        /// <summary>
        /// The numeric values in these enums are passed unchanged to WinVerifyTrust.
        /// </summary>
        RevocationCheckChainExcludeRoot = 0x00000080,
    }

    private enum WinTrustUiChoice : uint { None = 2 }
    private enum WinTrustRevocationChecks : uint { WholeChain = 1 }
    private enum WinTrustUnionChoice : uint { File = 1 }
    /// <summary>
    /// Verify leaves state in StateData, and Close releases it; Verify's finally block issues Close
    /// whenever StateData is non-zero.
    /// </summary>
    private enum WinTrustStateAction : uint { Verify = 1, Close = 2 }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        nint windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WinTrustData trustData);

    /// <summary>Verifies trust while requiring the pinned certificate's SHA-256 fingerprint to be stable.</summary>
    public static void Verify(string executablePath, string expectedCertificateSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedCertificateSha256);

        PublisherTrust trust;
        try
        {
            // The single fingerprint becomes a certificate pin, so this overload always goes down
            // the pinned branch once the fingerprint matches the signer.
            trust = PublisherTrust.ForCertificates([expectedCertificateSha256]);
        }
        catch (InvalidDataException exception)
        {
            throw new CryptographicException("The expected publisher certificate fingerprint is invalid.", exception);
        }

        Verify(executablePath, expectedCertificateSha256, trust);
    }

    /// <summary>Verifies publisher trust while optionally requiring a certificate issued under a pinned identity root.</summary>
    public static void Verify(string executablePath, string expectedCertificateSha256, PublisherTrust trust)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedCertificateSha256);
        ArgumentNullException.ThrowIfNull(trust);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Authenticode verification requires Windows.");

        var fileInfo = new WinTrustFileInfo(executablePath);
        nint fileInfoPointer = nint.Zero;
        // Starts as default so the finally block sees a zero StateData if allocation or marshaling
        // fails before the native call.
        WinTrustData trustData = default;
        try
        {
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because freshly allocated memory holds no earlier structure
            // whose string would need freeing.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, fDeleteOld: false);
            trustData = WinTrustData.ForFile(fileInfoPointer, WinTrustStateAction.Verify);
            // The result is only recorded here; which results are acceptable depends on the branch
            // chosen below.
            uint result = WinVerifyTrust(nint.Zero, GenericVerifyV2, ref trustData);

#pragma warning disable SYSLIB0057 // X509Certificate2 exposes the caller's Authenticode signer exactly.
            using var trustedSigner = new X509Certificate2(X509Certificate.CreateFromSignedFile(executablePath));
#pragma warning restore SYSLIB0057

            string observed = trustedSigner.GetCertHashString(HashAlgorithmName.SHA256);
            // Colons are stripped so both separated and plain forms compare equally, e.g. 32 hex
            // pairs joined by 31 colons (95 characters) becomes 64 characters, which passes the
            // shape check.
            string expected = expectedCertificateSha256.Replace(":", string.Empty, StringComparison.Ordinal);
            bool expectedHasFingerprintShape = expected.Length == 64 && expected.All(Uri.IsHexDigit);
            // This runs before any branch, so every path requires the file's signer to equal the
            // expected fingerprint, whatever the trust policy allows.
            if (!expectedHasFingerprintShape || !string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("The executable was signed by an unexpected publisher certificate.");

            if (trust.PinsCertificate(observed))
            {
                // WinTrust intentionally reports UntrustedRoot for a pinned self-signed certificate.
                // CertificateSha256 remains mandatory for that identity; CA identities still require success.
                if (result is not Success and not UntrustedRoot)
                    throw CreateValidationFailure(result);
                return;
            }

            // An unpinned certificate can only be accepted through a signing identity, so an empty
            // identity list ends here.
            if (trust.SigningIdentities.Count == 0)
                throw new CryptographicException("The executable was signed by an untrusted publisher certificate.");
            if (result != Success)
                throw CreateValidationFailure(result);

            trust.RequireIdentityCertificate(trustedSigner);
            // The chain is taken from WinVerifyTrust's own state rather than rebuilt, so the root
            // checked is the one Windows actually validated.
            using var verifiedRoot = GetVerifiedChainRoot(trustData.StateData, observed);
            if (!trust.TrustsIdentityRoot(verifiedRoot))
                throw new CryptographicException("The executable's signing certificate does not chain to the pinned signing root.");
        }
        catch (CryptographicException)
        {
            // Rethrown unchanged so the revocation-specific subtype and other messages reach the
            // caller without being wrapped below.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException)
        {
            // ArgumentException and IOException from the try block are reported as a signature
            // failure, so callers only need to handle CryptographicException.
            throw new CryptographicException(
                "The executable does not contain a usable Authenticode signature.", exception);
        }
        finally
        {
            if (trustData.StateData != nint.Zero)
            {
                trustData.StateAction = WinTrustStateAction.Close;
                // Closing with the same action and data releases the provider state allocated by
                // the verify call.
                WinVerifyTrust(nint.Zero, GenericVerifyV2, ref trustData);
            }
            if (fileInfoPointer != nint.Zero)
            {
                // DestroyStructure frees the unmanaged copy of FilePath made by StructureToPtr,
                // which FreeHGlobal alone would leave allocated.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }

    /// <summary>Indicates that failure was caused by this device's inability to check current revocation.</summary>
    internal static bool IsRevocationUnavailable(uint result)
        => result is RevocationOffline or RevocationFailure;

    /// <summary>
    /// The code is formatted as eight uppercase hex digits, e.g. 0x800B010E, and is mapped to the
    /// revocation-unavailable exception.
    /// </summary>
    internal static CryptographicException CreateValidationFailure(uint result)
        => IsRevocationUnavailable(result)
            ? new UpdateRevocationUnavailableException(
                $"Windows could not reach the certificate revocation servers to check the executable's signature (0x{result:X8}).")
            : new CryptographicException($"The executable failed Windows signature validation (0x{result:X8}).");

    /// <summary>
    /// Returns the last element of the signer's verified chain, after confirming element 0 is the
    /// same certificate as the file signer. The caller disposes the result.
    /// </summary>
    private static X509Certificate2 GetVerifiedChainRoot(nint stateData, string expectedLeafSha256)
    {
        if (stateData == nint.Zero)
            throw new CryptographicException("Windows did not return the verified signature chain.");

        nint providerData = WTHelperProvDataFromStateData(stateData);
        nint signer = providerData == nint.Zero
            ? nint.Zero
            : WTHelperGetProvSignerFromChain(providerData, signerIndex: 0, counterSigner: false, counterSignerIndex: 0);
        if (signer == nint.Zero)
            throw new CryptographicException("Windows did not return the verified signer.");

        // The chain element count is read at this fixed byte offset inside the native signer
        // structure.
        const int signerChainElementCountOffset = 12;
        int chainLength = Marshal.ReadInt32(signer, signerChainElementCountOffset);
        // One element would mean no separate root, and the upper bound rejects implausible counts
        // read from native memory.
        if (chainLength is < 2 or > 16)
            throw new CryptographicException("The verified signature chain has an unexpected length.");

        using (var verifiedLeaf = GetProviderCertificate(signer, 0))
        {
            if (!string.Equals(
                verifiedLeaf.GetCertHashString(HashAlgorithmName.SHA256), expectedLeafSha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("The verified signature chain does not start at the file's signer.");
        }

        // The root is the last element, e.g. a chain of 3 returns index 2.
        return GetProviderCertificate(signer, (uint)(chainLength - 1));
    }

    private static X509Certificate2 GetProviderCertificate(nint signer, uint index)
    {
        nint element = WTHelperGetProvCertFromChain(signer, index);
        if (element == nint.Zero)
            throw new CryptographicException("Windows did not return a certificate from the verified chain.");
        // The certificate context pointer sits one pointer-size into the chain element after a
        // 32-bit size field, at offset 8 on 64-bit and 4 on 32-bit, which IntPtr.Size covers for
        // both.
        nint certContext = Marshal.ReadIntPtr(element, IntPtr.Size);
        if (certContext == nint.Zero)
            throw new CryptographicException("Windows returned an empty certificate from the verified chain.");

#pragma warning disable SYSLIB0057 // The managed copy only uses the already-built certificate context.
        // The returned certificate is owned and disposed by the caller; the using blocks in
        // GetVerifiedChainRoot and Verify do this.
        return new X509Certificate2(certContext);
#pragma warning restore SYSLIB0057
    }
}
