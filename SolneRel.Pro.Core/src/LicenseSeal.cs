/*
 * Protects and seals stored licence rows. Protect turns a key into a form that is not the key as
 * typed (the records never hold a plain key) and Unprotect turns it back, or gives null for text
 * it did not make. Sign seals a row's values with a random secret kept per user on this device
 * (in LicenseFiles.DeviceFolder, made on the first seal), so a row edited by hand, or copied from
 * another device, no longer verifies and reads back as "unsealed". Mask shortens a key for
 * messages.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolneRel.Pro.Core;

public static class LicenseSeal
{
    private const string ProtectPrefix = "k1:";
    private const string SealPrefix = "s1:";
    public const string SecretFileName = "device.key";

    /// <summary>
    /// The key of the protection: fixed, so a record stays readable on any device; only the seal
    /// is tied to this device.
    /// </summary>
    private static readonly byte[] ProtectKey = SHA256.HashData(Encoding.UTF8.GetBytes("SolneRel.Pro licence record"));

    private static readonly Dictionary<string, byte[]> Secrets = new();

    /// <summary>平文のキーを保存しないための変換。</summary>
    public static string Protect(string key)
    {
        var plain = Encoding.UTF8.GetBytes(key);
        var blob = new byte[12 + 16 + plain.Length];
        var nonce = blob.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(ProtectKey, 16);
        aes.Encrypt(nonce, plain, blob.AsSpan(28), blob.AsSpan(12, 16));
        return ProtectPrefix + Convert.ToBase64String(blob);
    }

    /// <summary><see cref="Protect"/> の逆。戻せない文字列は null。</summary>
    public static string? Unprotect(string stored)
    {
        if (!stored.StartsWith(ProtectPrefix, StringComparison.Ordinal))
            return null;
        try
        {
            var blob = Convert.FromBase64String(stored[ProtectPrefix.Length..]);
            if (blob.Length < 28)
                return null;
            var plain = new byte[blob.Length - 28];
            using var aes = new AesGcm(ProtectKey, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>行の値（キー・等級・状態・期限・検証時刻）の封印。この端末の秘密で作る。</summary>
    public static string Sign(string key, LicenseTier tier, string? lastStatus, long expiresUtcTicks,
        long lastValidatedUtcTicks) =>
        SealPrefix + Mac(Secret(create: true)!,
            $"row\n{key}\n{(int)tier}\n{lastStatus}\n{expiresUtcTicks}\n{lastValidatedUtcTicks}");

    /// <summary>保存された行の封印が、この端末で今の値に対して作られたものか。</summary>
    public static bool Verify(LicenseEntryData e) =>
        e.Seal is { } seal && Secret(create: false) is { } secret
        && FixedEquals(seal, SealPrefix + Mac(secret,
            $"row\n{e.Key}\n{(int)e.Tier}\n{e.LastStatus}\n{e.ExpiresUtcTicks}\n{e.LastValidatedUtcTicks}"));

    /// <summary>任意の文字列の封印（初回起動の記録に使う）。</summary>
    internal static string SignText(string text) => SealPrefix + Mac(Secret(create: true)!, text);

    internal static bool VerifyText(string text, string? seal) =>
        seal is not null && Secret(create: false) is { } secret && FixedEquals(seal, SealPrefix + Mac(secret, text));

    /// <summary>メッセージ用に、先頭と末尾の数文字だけを見せる。</summary>
    public static string Mask(string key)
    {
        key = key.Trim();
        if (key.Length <= 8)
            return key.Length <= 2 ? "…" : key[..2] + "…";
        return key[..4] + "…" + key[^4..];
    }

    private static string Mac(byte[] secret, string text) =>
        Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text)));

    private static bool FixedEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    /// <summary>
    /// The device secret; with create, one is made when none exists. Null when there is none (or it
    /// cannot be read), so nothing verifies.
    /// </summary>
    private static byte[]? Secret(bool create)
    {
        var path = Path.Combine(LicenseFiles.DeviceFolder, SecretFileName);
        lock (Secrets)
        {
            if (Secrets.TryGetValue(path, out var known) && File.Exists(path))
                return known;
            try
            {
                if (!File.Exists(path))
                {
                    if (!create)
                        return null;
                    Directory.CreateDirectory(LicenseFiles.DeviceFolder);
                    var fresh = RandomNumberGenerator.GetBytes(32);
                    try
                    {
                        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        fs.Write(fresh);
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                        // Another process made it first: use theirs.
                    }
                }
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length < 16)
                    return null;
                Secrets[path] = bytes;
                return bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (create)
                    throw;
                return null;
            }
        }
    }
}
