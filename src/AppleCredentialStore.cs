/*
 * Remembers one Apple Account for this Windows user as a generic credential in Windows Credential
 * Manager (advapi32): the Apple ID as the user name and the password as the secret.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VallaNex;

public static class AppleCredentialStore
{
    /// <summary>
    /// Every read, write and delete uses this one target name with the generic type, so saving
    /// again replaces the stored account instead of adding a second one.
    /// </summary>
    private const string Target = "VallaNex/AppleAccount";
    private const int GenericCredential = 1;
    /// <summary>
    /// Win32 value that keeps the credential for this user on this computer across logon sessions,
    /// without roaming to other machines.
    /// </summary>
    private const int PersistLocalMachine = 2;
    /// <summary>
    /// Both CredRead and CredDelete report this error when no credential has the target, and the
    /// code treats it as "nothing saved" rather than as a failure.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// The marshaller copies this struct field by field, so the field order and types must follow
    /// the Win32 CREDENTIALW layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(nint buffer);

    public static void Save(string appleId, string password)
    {
        // Encoding.Unicode gives UTF-16 bytes, two per character. Read depends on this when it
        // halves the blob size.
        var secret = Encoding.Unicode.GetBytes(password);
        // The unmanaged copy of the secret is needed only for the CredWrite call, and the finally
        // frees it whether the write succeeds or throws.
        var blob = Marshal.AllocHGlobal(secret.Length);
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            var credential = new Credential
            {
                Type = GenericCredential,
                TargetName = Target,
                UserName = appleId,
                CredentialBlob = blob,
                CredentialBlobSize = secret.Length,
                Persist = PersistLocalMachine
            };
            // Flags 0 creates the credential or replaces the existing one. On failure, the last
            // Win32 error is raised as a Win32Exception.
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// Each getter does its own CredRead, so reading both values asks Credential Manager twice. A
    /// missing credential gives null, and other errors throw.
    /// </summary>
    public static string? GetSavedEmail() => Read()?.AppleId;

    public static string? GetSavedPassword() => Read()?.Password;

    /// <summary>
    /// True when no saved credential remains, whether it was deleted now or was never there.
    /// </summary>
    public static bool TryForget() => CredDelete(Target, GenericCredential, 0) || Marshal.GetLastWin32Error() == ErrorNotFound;

    private static (string AppleId, string Password)? Read()
    {
        if (!CredRead(Target, GenericCredential, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // Not found returns null, and any other error code throws.
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }

        try
        {
            // The blob pointer still points into the buffer that CredRead allocated, so the
            // password must be copied out before the finally frees it.
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // CredentialBlobSize counts bytes of UTF-16 text, so a 20-byte blob gives 10
            // characters. An empty blob gives an empty password.
            var password = credential.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2)
                : "";
            return (credential.UserName, password);
        }
        finally
        {
            // The buffer belongs to CredRead and is released here once, after both strings have
            // been copied into managed memory.
            CredFree(pointer);
        }
    }
}
