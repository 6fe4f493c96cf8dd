/*
 * Supplies the trial identity: a hashed machine identifier and a persisted, non-exportable ECDSA
 * P-256 signing key stored under a fixed name. The key is created the first time PublicKey or Sign
 * opens it, while Exists only checks whether it is there.
 */
using System.Security.Cryptography;

namespace SnipQueue.Services;
internal sealed class WindowsTrialIdentity : ITrialIdentity
{
    private readonly string name;
    internal WindowsTrialIdentity(string? keyName = null) { name = keyName ?? "SnipQueue.Trial.v1.website-license.dat"; }
    public bool Exists => CngKey.Exists(name);
    public string Device
    {
        get
        {
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var crypto = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Reads the machine GUID from the 64-bit registry view and throws if it is missing or
            // unparseable; the result is a 64-character lowercase hex SHA-256 of the prefixed
            // GUID.
            if (!Guid.TryParse(crypto?.GetValue("MachineGuid") as string, out var machine)) throw new CryptographicException("Device identity unavailable");
            return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("SnipQueue.Trial.v1\n" + machine.ToString("D"))));
        }
    }
    private CngKey Open()
    {
        if (Exists) return CngKey.Open(name);
        // An export policy of None keeps the private key from being exported.
        return CngKey.Create(CngAlgorithm.ECDsaP256, name,
            new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing });
    }
    public string PublicKey
    {
        get
        {
            using var key = Open();
            using var ecdsa = new ECDsaCng(key);
            // Returns the DER SubjectPublicKeyInfo, Base64-encoded.
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        }
    }
    public string Sign(string message)
    {
        using var key = Open();
        using var ecdsa = new ECDsaCng(key);
        // Signs with SHA-256 using the fixed r-then-s encoding, which is 64 bytes for P-256, then
        // Base64-encodes the result.
        return Convert.ToBase64String(ecdsa.SignData(System.Text.Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }
}
