/*
 * Extracts the release executable from an update zip into a uniquely named temp file, runs
 * Authenticode verification on it through WinVerifyTrust, then compares the signing certificate's
 * subject with the expected string. A failure at any step, including zip or certificate reading
 * errors, leaves as UpdateVerificationException, and the temp copy is deleted in the finally
 * block. The P/Invoke structs follow the native WINTRUST_DATA and WINTRUST_FILE_INFO layouts, so
 * their field order must not change.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Taltenor.Core.Updates;

namespace Taltenor.App.Updates;

/// Checks an update package's code signature before it is applied. The release executable must be trusted by Windows
/// and signed by exactly the expected publisher, so an update signed by anyone else is refused.
internal static class PackageSignature
{
    /// winTrust Authenticode verification — WinVerifyTrust has no CLR binding.
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrustNative(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Each entry's full name is compared after backslashes become forward slashes and ignoring
    /// case, so lib\app\taltenor.exe also matches.
    /// </summary>
    private const string ReleaseExePath = "lib/app/Taltenor.exe";

    /// <summary>
    /// Settings for the native call: no UI, revocation checks over the chain, the file member of
    /// the union, and no kept state, so no closing call is needed afterwards.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionIgnore = 0;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x80;

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sequential fields must match the native order; cbStruct carries the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// Throws <see cref="UpdateVerificationException"/> unless Windows trusts the release executable in
    /// <paramref name="packagePath"/> and it is signed by exactly <paramref name="expectedSubject"/>. Taltenor.exe
    /// stands for the whole package.
    public static void Verify(string packagePath, string expectedSubject)
    {
        // A fresh GUID in the name keeps concurrent checks from sharing one file.
        var exePath = Path.Combine(
            Path.GetTempPath(),
            $"taltenor-update-check-{Guid.NewGuid():N}.exe");
        try
        {
            // The archive is disposed before verification starts, so only the extracted copy is
            // examined.
            using (var zip = ZipFile.OpenRead(packagePath))
            {
                // The first matching entry wins; with none, the check fails.
                var entry = zip.Entries.FirstOrDefault(e =>
                                    string.Equals(e.FullName.Replace('\\', '/'), ReleaseExePath, StringComparison.OrdinalIgnoreCase))
                            ?? throw new UpdateVerificationException("the package has no Taltenor.exe");

                entry.ExtractToFile(exePath, overwrite: true);
            }

            var status = WinVerifyTrust(exePath);
            // Zero is WinVerifyTrust's success result; any other value prints as eight hex digits,
            // e.g. -1 prints as FFFFFFFF.
            if (status != 0)
            {
                throw new UpdateVerificationException($"Windows does not trust its signature (0x{status:X8})");
            }

            using X509Certificate2 certificate =
                new(X509Certificate.CreateFromSignedFile(exePath));

            // Subject is the full distinguished-name string compared ordinally, so a difference in
            // case or attribute order fails.
            if (!string.Equals(certificate.Subject, expectedSubject, StringComparison.Ordinal))
            {
                throw new UpdateVerificationException("it is signed by somebody else");
            }
        }
        catch (UpdateVerificationException)
        {
            // Rethrown unchanged so its own message is kept rather than wrapped by the handler
            // below.
            throw;
        }
        catch (Exception e)
        {
            // Only the exception's type name reaches the message.
            throw new UpdateVerificationException("its signature could not be read (" + e.GetType().Name + ")");
        }
        finally
        {
            try
            {
                // Runs on success and failure alike; File.Delete does not throw when extraction
                // never created the file.
                File.Delete(exePath);
            }
            catch (IOException)
            {
                // A lingering temp executable is harmless.
            }
        }
    }

    /// <summary>
    /// Returns the native call's raw status for the file at path.
    /// </summary>
    private static int WinVerifyTrust(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };

        // WinTrustData refers to the file info by address, so the struct is copied into unmanaged
        // memory, which is freed once the call returns.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholeChain,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WtdStateActionIgnore,
                dwProvFlags = WtdRevocationCheckChainExcludeRoot,
            };

            // Copied to a local because the native signature takes the GUID by ref, which a static
            // readonly field cannot be passed as.
            var action = GenericVerifyV2;
            return WinVerifyTrustNative(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
