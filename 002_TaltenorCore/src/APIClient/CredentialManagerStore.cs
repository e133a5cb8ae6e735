/*
 * Keeps byte values as generic Windows Credential Manager entries, each named by the service and
 * account joined with a colon. Data reads an entry, Set writes or replaces one and Remove deletes
 * one, all through Target and the advapi32 calls in NativeMethods. A missing entry reads as null
 * and deletes as a no-op; other Win32 errors become KeychainFailure with the code and system
 * message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Taltenor.Core.APIClient;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CredentialManagerStore : ICredentialStore
{
    /// <summary>
    /// Win32 values for a generic credential, local-machine persistence and ERROR_NOT_FOUND, the
    /// last used to tell absence from failure.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    /// <summary>
    /// Largest blob Set accepts; a 3000-byte value is refused with code -1 before any native call.
    /// </summary>
    private const int MaximumBlobBytes = 2560;

    public CredentialManagerStore(string service)
    {
        Service = service;
    }

    public string Service { get; }

    /// <summary>
    /// For service "app" and account "user" the target is "app:user", so Set, Data and Remove reach
    /// the same entry.
    /// </summary>
    private string Target(string account)
    {
        return Service + ":" + account;
    }

    public byte[] Data(string account)
    {
        IntPtr pointer;

        if (!NativeMethods.CredReadW(Target(account), CredTypeGeneric, 0, out pointer))
        {
            int error = Marshal.GetLastWin32Error();

            if (error == ErrorNotFound)
            {
                return null;
            }
            throw Failure(error);
        }

        // The buffer from CredReadW is freed in finally even if copying throws, so the blob is
        // copied into a managed array first.
        try
        {
            NativeMethods.Credential credential =
                Marshal.PtrToStructure<NativeMethods.Credential>(pointer);

            // An entry with no blob reads as an empty array, unlike a missing entry, which reads
            // as null.
            if (credential.CredentialBlobSize == 0 ||
                credential.CredentialBlob == IntPtr.Zero)
            {
                return Array.Empty<byte>();
            }
            byte[] data = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, data, 0, data.Length);
            return data;
        }
        finally
        {
            NativeMethods.CredFree(pointer);
        }
    }
    public void Set(byte[] data, string account)
    {
        if (data.Length > MaximumBlobBytes)
        {
            throw new KeychainFailure(
                -1,
                "value of " + data.Length + " bytes is over the " + MaximumBlobBytes + " byte limit");
        }
        // At least one byte is allocated so an empty value still has a buffer to point at.
        IntPtr blob = Marshal.AllocHGlobal(Math.Max(data.Length, 1));

        try
        {
            Marshal.Copy(data, 0, blob, data.Length);

            NativeMethods.Credential credential = new NativeMethods.Credential()
            {
                Type = CredTypeGeneric, TargetName = Target(account),
                CredentialBlobSize = data.Length, CredentialBlob = blob,
                Persist = CredPersistLocalMachine, UserName = account
            };

            if (!NativeMethods.CredWriteW(ref credential, 0))
            {
                throw Failure(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // The copied value is zeroed before the buffer is freed, also when the write fails.
            for (int index = 0; index < data.Length; index++)
            {
                Marshal.WriteByte(blob, index, 0);
            }
            Marshal.FreeHGlobal(blob);
        }
    }
    public void Remove(string account)
    {
        if (NativeMethods.CredDeleteW(Target(account), CredTypeGeneric, 0))
        {
            return;
        }
        int error = Marshal.GetLastWin32Error();

        // Deleting an entry that does not exist counts as success.
        if (error != ErrorNotFound)
        {
            throw Failure(error);
        }
    }
    private static KeychainFailure Failure(int error)
    {
        return new KeychainFailure(error, new Win32Exception(error).Message);
    }
    private static class NativeMethods
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredReadW(
            string target, int type, int flags, out IntPtr credential);

        /// <summary>
        /// Field order and types follow the native CREDENTIALW layout; reordering them would
        /// misread or miswrite fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredWriteW(ref Credential credential, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredDeleteW(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        public static extern void CredFree(IntPtr buffer);
    }
}
