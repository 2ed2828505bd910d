using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Melvavan.Licensing;

/// <summary>
/// Identity of one Windows installation, from the MachineGuid under the
/// Cryptography registry key. It is hashed so the raw guid is not exposed.
/// </summary>
public static class ComputerId
{
    public static string Current()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key, a non-string value or a blank value all end in the same error rather than
        // an identity built on nothing.
        if (key?.GetValue("MachineGuid") is not string id || string.IsNullOrWhiteSpace(id))
            throw new InvalidOperationException("Identifiant de la machine (MachineGuid) introuvable.");

        return FromMachineGuid(id);
    }

    public static string FromMachineGuid(string machineGuid)
    {
        using var sha = SHA256.Create();
        // Trimming and lower-casing first make the same guid give one id however it is written;
        // the suffix keeps this hash distinct from other uses of the bare guid.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid.Trim().ToLowerInvariant() + "|Melvavan"));
        return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
    }
}
