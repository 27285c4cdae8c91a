using System.Security.Cryptography;

namespace Dalnetix.WinClientInstaller.Services;

/// <summary>
/// Encrypts the passwords that Settings keeps in the registry, with a key of this user on this
/// machine.
/// </summary>
public static class Cipher
{
    private const string Prefix = "enc:";

    private static byte[] Key => SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{nameof(Dalnetix.WinClientInstaller)}|{Environment.MachineName}|{Environment.UserName}"));

    public static string Encode(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        using var aes = Aes.Create();
        aes.Key = Key;
        var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
        return Prefix + Convert.ToBase64String(aes.IV.Concat(encrypted).ToArray());
    }

    /// <summary>
    /// Throws on a value that Encode has not made; an empty value stays empty.
    /// </summary>
    public static string Decode(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!value.StartsWith(Prefix)) throw new FormatException("The value is not encoded.");
        var data = Convert.FromBase64String(value[Prefix.Length..]);
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
