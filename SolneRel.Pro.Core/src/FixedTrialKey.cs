/*
 * Decides whether a per-product trial key is accepted. Check first compares the key through
 * MatchesWith with a PBKDF2-SHA256 salt and hash chosen by product. It then reads the build
 * timestamp from entry-assembly metadata and lets Window test the time span. Window also reads and
 * rewrites a last-seen tick count in every folder from SeenFolders, so the latest time ever
 * observed survives restarts. ShapeProduct checks only the key's layout; RejectMessage uses it to
 * tell a wrong key from another product's key, and Product and SeenFolders must be set before the
 * parameterless overloads give useful results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// ビルドごとに決まった試用キー。キーは製品ごとのソルトとハッシュで照合する。
/// 期限はキーには書かず、ビルド番号が表す時刻から <see cref="ValidHours"/> 時間だけ使える。
/// 機械の日付の巻き戻しは、見た時刻の記録（<see cref="SeenFileName"/>）と <see cref="ClockSlack"/> で防ぐ。
/// </summary>
public static class FixedTrialKey
{
	public const int ValidHours = 48;
	public const int Iterations = 200000;
	public const string ActivationId = "fixed-trial";
	public const string SeenFileName = ".fixed-trial-seen";

	/// <summary>
	/// Size limit passed to SmallFile on every read and write of the seen file.
	/// </summary>
	private const int MaxSeenFileBytes = 16 * 1024 * 1024;

	public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

	private static readonly string[] Salts =
	{
		"",
		"<SALT_HEX_UVG>",
		"<SALT_HEX_UVC>",
		"<SALT_HEX_UDC>",
	};

	private static readonly string[] Hashes =
	{
		"",
		"<HASH_HEX_UVG>",
		"<HASH_HEX_UVC>",
		"<HASH_HEX_UDC>",
	};

	private static readonly (string Prefix, string ProductName)[] Shapes =
	{
		("UVGT-", "UwVGrep"),
		("UVCT-", "UwVCmp"),
		("UGCT-", "UwGCnv"),
		("UDCT-", "UwDChk"),
	};

	/// <summary>
	/// Build numbers carry no offset of their own and are read as +09:00 time.
	/// </summary>
	private static readonly TimeSpan Jst = TimeSpan.FromHours(9);

	/// <summary>
	/// Holds the derived hex per normalized key and salt, so the 200000-iteration derivation runs
	/// once per pair; it is guarded by locking on itself.
	/// </summary>
	private static readonly Dictionary<(string Key, string SaltHex), string> Computed = new();

	public static FixedTrialProduct Product { get; set; }

	public static Func<IEnumerable<string>> SeenFolders { get; set; }

	internal static string BuildOverride { get; set; }

	/// <summary>
	/// When set, this pair replaces the per-product salt and hash for every product except None.
	/// </summary>
	internal static (string SaltHex, string HashHex)? KeyOverride { get; set; }

	public static bool IsAvailable => true;

	public static bool Matches(string key) => Matches(key, Product);

	public static bool Matches(string key, FixedTrialProduct product)
	{
		if (KeyOverride is { } overrideKey)
			return product != FixedTrialProduct.None && MatchesWith(key, overrideKey.SaltHex, overrideKey.HashHex);

		// The product's integer value indexes Salts and Hashes; values outside 1 up to the table
		// end never match.
		int index = (int)product;
		return index >= 1 && index < Salts.Length && MatchesWith(key, Salts[index], Hashes[index]);
	}

	public static string ShapeProduct(string key)
	{
		if (string.IsNullOrWhiteSpace(key))
			return null;

		string trimmed = key.Trim();
		// The layout is five prefix chars, four chars, a hyphen at index 9, then three chars:
		// UVGT-AB12-C34 has 13 chars. The prefix then picks the product, ignoring case.
		if (trimmed.Length != 13 || trimmed[9] != '-')
			return null;

		for (int i = 5; i < 13; i++)
		{
			if (i != 9 && !char.IsAsciiLetterOrDigit(trimmed[i]))
				return null;
		}

		foreach (var (prefix, productName) in Shapes)
		{
			if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return productName;
		}
		return null;
	}

	public static bool LooksLike(string key) => ShapeProduct(key) != null;

	public static string RejectMessage(string key, DateTimeOffset now) => RejectMessage(key, Product, now);

	public static string RejectMessage(string key, FixedTrialProduct product, DateTimeOffset now)
	{
		string shape = ShapeProduct(key);
		if (shape == null)
			return null;

		// Null means no message: the key is either valid or not key-shaped. A shaped key that
		// fails the hash is reported as wrong when its prefix names the current product, and
		// otherwise as a key for the other product.
		return Check(key, product, now) switch
		{
			FixedTrialResult.Valid => null,
			FixedTrialResult.Expired => ExpiredMessage(),
			_ => shape == ProductName(product)
				? LicenseText.T("この試用キーは使えません（キーが違います）", "This trial key cannot be used (wrong key)")
				: LicenseText.T("この試用キーは使えません（" + shape + " 用のキーです）", "This trial key cannot be used (it is a " + shape + " key)"),
		};
	}

	public static string ExpiredMessage()
	{
		string build = CurrentBuild;
		if (string.IsNullOrEmpty(build))
			return LicenseText.T("この試用キーは使えません（このビルドはビルド番号が読めません）", "This trial key cannot be used (this build's build number cannot be read)");

		// Integer division: 48 hours shows as 2 days.
		return LicenseText.T(
			$"この試用キーは期限切れです（ビルド {build} から {ValidHours / 24} 日だけ使えます）",
			$"This trial key has expired (it works for {ValidHours / 24} days from build {build})");
	}

	private static string ProductName(FixedTrialProduct product) => product switch
	{
		FixedTrialProduct.Uvg => "UwVGrep",
		FixedTrialProduct.Uvc => "UwVCmp",
		FixedTrialProduct.Udc => "UwDChk",
		_ => "",
	};

	public static FixedTrialResult Check(string key, DateTimeOffset now) => Check(key, Product, now);

	public static FixedTrialResult Check(string key, FixedTrialProduct product, DateTimeOffset now)
	{
		if (product == FixedTrialProduct.None || !Matches(key, product))
			return FixedTrialResult.NotKey;

		// A missing or unparsable build number counts as expired, not as an unknown key.
		if (BuildTime(CurrentBuild) is not { } build)
			return FixedTrialResult.Expired;

		if (!Window(build, now))
			return FixedTrialResult.Expired;

		return FixedTrialResult.Valid;
	}

	public static DateTimeOffset? ExpiresAt() => BuildTime(CurrentBuild)?.AddHours(ValidHours);

	/// <summary>
	/// The test override comes first, then the entry assembly's BuildNumber metadata, else an empty
	/// string, which BuildTime rejects.
	/// </summary>
	public static string CurrentBuild =>
		BuildOverride
		?? Assembly.GetEntryAssembly()?
			.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(m => m.Key == "BuildNumber")?.Value
		?? "";

	public static DateTimeOffset? BuildTime(string build)
	{
		if (string.IsNullOrWhiteSpace(build))
			return null;

		if (!DateTime.TryParseExact(build.Trim(), "yy.MM.dd.HH", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
			return null;

		// Example: hour 09 in the build text becomes 09:00+09:00, which is 00:00 UTC.
		return new DateTimeOffset(parsed, Jst);
	}

	internal static bool MatchesWith(string key, string saltHex, string hashHex)
	{
		if (string.IsNullOrWhiteSpace(key) || string.IsNullOrEmpty(saltHex) || string.IsNullOrEmpty(hashHex))
			return false;

		// Trimming and upper-casing make entry case-insensitive, and the same form keys the cache.
		string normalized = key.Trim().ToUpperInvariant();
		string derived;
		lock (Computed)
		{
			if (!Computed.TryGetValue((normalized, saltHex), out derived))
			{
				try
				{
					derived = Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
						Encoding.UTF8.GetBytes(normalized),
						Convert.FromHexString(saltHex),
						Iterations,
						HashAlgorithmName.SHA256,
						32)).ToLowerInvariant();
				}
				catch (FormatException)
				{
					// Bad salt hex fails the match and is not cached.
					return false;
				}
				Computed[(normalized, saltHex)] = derived;
			}
		}

		// Both sides are lower-case hex. The fixed-time comparison keeps timing from showing how
		// many leading chars agree.
		return CryptographicOperations.FixedTimeEquals(
			Encoding.ASCII.GetBytes(derived),
			Encoding.ASCII.GetBytes(hashHex.ToLowerInvariant()));
	}

	internal static bool Window(DateTimeOffset build, DateTimeOffset now)
	{
		// The accepted span runs from one hour before the build time up to, but not including, 48
		// hours after it.
		if (now < build.AddHours(-1) || now >= build.AddHours(ValidHours))
			return false;

		IReadOnlyList<string> folders = Folders();
		long lastSeen = LastSeen(folders);
		// With last seen at 12:00 UTC, a now of 11:55 passes within the 10-minute slack and 11:49
		// fails. With no records, lastSeen is 0 and this test is skipped.
		if (lastSeen > 0 && now.UtcTicks < lastSeen - ClockSlack.Ticks)
			return false;

		// A time earlier than the recorded one is never written, so the slack cannot move the mark
		// back. Write failures in any folder are ignored.
		long seen = Math.Max(now.UtcTicks, lastSeen);
		foreach (string folder in folders)
		{
			try
			{
				Directory.CreateDirectory(folder);
				SmallFile.WriteText(Path.Combine(folder, SeenFileName), seen.ToString(CultureInfo.InvariantCulture), MaxSeenFileBytes);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
			}
		}
		return true;
	}

	private static long LastSeen(IReadOnlyList<string> folders)
	{
		long latest = 0;
		foreach (string folder in folders)
		{
			try
			{
				string path = Path.Combine(folder, SeenFileName);
				if (SmallFile.CanRead(path, MaxSeenFileBytes)
					&& long.TryParse(SmallFile.ReadText(path, MaxSeenFileBytes).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long value))
				{
					latest = Math.Max(latest, value);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
			}
		}
		return latest;
	}

	private static IReadOnlyList<string> Folders()
	{
		try
		{
			// A null delegate or null result gives no folders, and empty entries are dropped.
			return SeenFolders?.Invoke()?.Where(f => !string.IsNullOrEmpty(f)).ToList() ?? new List<string>();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return Array.Empty<string>();
		}
	}
}
