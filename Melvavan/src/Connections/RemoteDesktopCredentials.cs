/*
 * Stores, deletes and tests a Windows Credential Manager domain-password entry for a Remote
 * Desktop gateway through advapi32. All three calls build the target with Target, so a padded
 * server name still reaches the same "TERMSRV/server" entry.
 */
using System;
using System.Runtime.InteropServices;

namespace Melvavan.Connections;

/// <summary>Identifiants réseau Windows utilisés pour une passerelle (type traditionnel).</summary>
public static class RemoteDesktopCredentials
{
    private const int DomainPassword = 2; // CRED_TYPE_DOMAIN_PASSWORD
    private const int PersistSession = 1; // CRED_PERSIST_SESSION
    private const int PersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE
    private const int NotFound = 1168;    // ERROR_NOT_FOUND

    /// <summary>
    /// Field order and sizes must match the native credential structure; Unicode marshaling passes
    /// the strings as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the native call failed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>Cible d'identifiants réseau pour une passerelle Bureau distant.</summary>
    public static string Target(string server) => "TERMSRV/" + server.Trim();

    /// <summary>Enregistre les identifiants pour la session d'ouverture de session (ou ce poste si l'utilisateur le demande).</summary>
    public static void Save(string server, string user, string password, bool rememberOnComputer = false)
    {
        // The secret is the UTF-16 password without a terminator, so "abc" gives a 6-byte blob.
        var bytes = System.Text.Encoding.Unicode.GetBytes(password);
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Without rememberOnComputer the entry lasts only for the logon session; with it, the
            // entry stays on this computer.
            var credential = new Credential
            {
                Type = DomainPassword, TargetName = Target(server), CredentialBlobSize = bytes.Length, CredentialBlob = blob,
                Persist = rememberOnComputer ? PersistLocalMachine : PersistSession, UserName = user
            };
            if (!CredWrite(ref credential, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Gestionnaire d'identification : enregistrement impossible.");
        }
        finally
        {
            // Effacement explicite du mot de passe en clair avant libération de la mémoire native.
            var cleared = new byte[bytes.Length];
            Marshal.Copy(cleared, 0, blob, cleared.Length);
            Marshal.FreeHGlobal(blob);
            // The managed copy of the bytes is zeroed too, but the password string passed in is
            // not.
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    public static void Delete(string server)
    {
        // A missing entry counts as success, so Delete can be called when nothing was saved.
        if (!CredDelete(Target(server), DomainPassword, 0) &&
            Marshal.GetLastWin32Error() != NotFound)
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Gestionnaire d'identification : suppression impossible.");
        }
    }

    public static bool Exists(string server)
    {
        // Any read failure, not only a missing entry, returns false. A successful read allocates a
        // native copy holding the secret, which CredFree must release.
        if (!CredRead(Target(server), DomainPassword, 0, out var credential)) return false;
        CredFree(credential);
        return true;
    }
}
