// Stand-in for DPAPI's System.Security.Cryptography.ProtectedData, which only works on Windows.
// Compiled into the test project only; the app uses the real System.Security.Cryptography.ProtectedData
// package. Protect encrypts with AES under a key derived from the user, the scope and the optional
// entropy, so the bytes on disk really change and only the same user gets them back.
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
        var cipher = aes.EncryptCbc(userData, aes.IV);
        return [.. aes.IV, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = CreateAes(optionalEntropy, scope);
        var iv = encryptedData[..16];
        return aes.DecryptCbc(encryptedData[16..], iv);
    }

    private static Aes CreateAes(byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData([.. Encoding.UTF8.GetBytes(Environment.UserName + "|" + scope), .. optionalEntropy ?? []]);
        return aes;
    }
}
