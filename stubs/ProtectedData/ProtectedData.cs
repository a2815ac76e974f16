// Stand-in for DPAPI's System.Security.Cryptography.ProtectedData, which only works on Windows.
// Compiled into the test project only; the app uses the real System.Security.Cryptography.ProtectedData
// package. Protect encrypts with AES under a key derived from the user, the scope and the optional
// entropy, so the bytes on disk really change and only the same user gets them back. As with DPAPI,
// data protected for another user or damaged is refused with a CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = CreateAes(optionalEntropy, scope);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc((byte[])[.. SHA256.HashData(userData), .. userData], aes.IV);
        return [.. aes.IV, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = CreateAes(optionalEntropy, scope);
        var plain = encryptedData.Length < 48 ? [] : aes.DecryptCbc(encryptedData[16..], encryptedData[..16]);
        if (plain.Length < 32 || !SHA256.HashData(plain[32..]).AsSpan().SequenceEqual(plain[..32]))
        {
            throw new CryptographicException("The data is invalid.");
        }

        return plain[32..];
    }

    private static Aes CreateAes(byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData([.. Encoding.UTF8.GetBytes(Environment.UserName + "|" + scope), .. optionalEntropy ?? []]);
        return aes;
    }
}
