/*
 * Checks signed game-release manifests and the client files they list before anything is
 * installed. Verify decodes a JSON envelope, checks an Ed25519 signature over its payload, then
 * builds a Release of GameFile rows after applying naming, size, channel, epoch and completeness
 * rules. ValidateName and Child limit every listed name to approved patterns and to paths that
 * stay inside a root directory. Matches and MatchesExact compare files on disk against a row by
 * size and SHA-256, and preference rows are handled by a content check instead of a hash check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Reflection;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GarlaVio
{
  public sealed class GameFile
  {
    public string Name;
    public string Hash;
    public long Size;
    /// <summary>
    /// Null unless Verify matched this row to a signed mutable template, and then one of "locale",
    /// "legacy-locale" or "mouse"; Matches and ValidPreference change behaviour on it.
    /// </summary>
    public string PreferenceFormat;
  }

  public sealed class Release
  {
    public string Id;
    public long Sequence;
    public int PlatformEpoch;
    public int ChunkProtocol;
    public string Channel;
    /// <summary>
    /// The raw envelope bytes passed to Verify, kept whole, including the signature.
    /// </summary>
    public byte[] Signed;
    public List<GameFile> Files = new List<GameFile>();
  }

  public static class Integrity
  {
    /// <summary>
    /// No byte-order mark, and invalid UTF-8 throws instead of being replaced, so malformed
    /// manifest bytes fail decoding.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// A new serializer for each call, limited to 2097152 characters and a nesting depth of 32.
    /// </summary>
    public static JavaScriptSerializer Json()
    {
      return new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 32 };
    }

    /// <summary>
    /// Matched ordinally, so the case of a top-level name must match exactly.
    /// </summary>
    static readonly HashSet<string> ApprovedTop = new HashSet<string>(new[] {
      "CrashRpt1500.dll","D3DCompiler_43.dll","D3DX9_43.dll","DSETUP.dll","ILUT.dll","MSS32.DLL","MSVCRTD.DLL","Newtonsoft.Json.dll",
      "SpeedTreeRT.dll","artpclnt.dll","bdvid32.dll","bin_metin2.exe","cef.pak","cef_100_percent.pak","cef_200_percent.pak","cef_extensions.pak",
      "channel.inf","chrome_elf.dll","config.exe","config-dialog.exe","d3dx9_31.dll","devil.dll","devtools_resources.pak","dsound.dll",
      "ffmpeg.dll","granny2.dll","icudtl.dat","ijl15.dll","ilu.dll","libEGL.dll","libGLESv2.dll","libcef.dll","locale.txt","logo.wmv",
      "mouse.cfg","mscoree.dll","msvcp140.dll","msvcp60.dll","msvcr100.dll","msvcr110.dll","patchw32.dll","python27.dll","shadowhelper.png",
      "snapshot_blob.bin","unicows.dll","v8_context_snapshot.bin","vcruntime140.dll","vk_swiftshader.dll","vulkan-1.dll","zlib1.dll"
    }, StringComparer.Ordinal);
    /// <summary>
    /// A name passes if it is an approved top-level file or fits one of the anchored directory
    /// patterns; only the data/ pattern ignores case.
    /// </summary>
    static bool ManagedName(string name)
    {
      return (ApprovedTop.Contains(name) ||
        Regex.IsMatch(name, @"\Apack/[A-Za-z0-9_ -]+\.(idx|data|eix|epk|idx\.sig)\z") ||
        Regex.IsMatch(name, @"\Alib/.+\.(py|pyc|pyd|inf)\z") ||
        Regex.IsMatch(name, @"\Alocales/[^/]+\.pak\z") ||
        Regex.IsMatch(name, @"\Adata/(miles/[^/]+\.(dll|m3d|flt|asi)|sound/.+\.(mp3|wav))\z", RegexOptions.IgnoreCase) ||
        Regex.IsMatch(name, @"\Aconfig/([A-Za-z0-9_ -]+/)?(config\.ini|channel\.inf|loca\.cfg|locale\.cfg|mouse\.cfg)\z"));
    }
    public static void ValidateName(string name)
    {
      if (!ManagedName(name)) throw new InvalidDataException("Unapproved managed filename");
      // Allows only ASCII letters, digits, underscore, dot, slash, space and hyphen, at most 220
      // characters.
      if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, @"\A[A-Za-z0-9_./ -]+\z") || name.Length > 220) throw new InvalidDataException("Unsafe game filename");
      // Each slash-separated segment must be non-empty, must not be "." or "..", must not end in a
      // dot or space, and must not be a Windows device name such as "NUL" or "COM1.txt".
      foreach (string part in name.Split('/')) if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|\z)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe game path");
    }

    /// <summary>
    /// Throws InvalidDataException on any rule failure and returns only a fully checked Release;
    /// minimum is the lowest accepted sequence, and allowLegacyFloor decides whether a release
    /// outside the current platform epoch may pass.
    /// </summary>
    public static Release Verify(byte[] signed, string publicKey, long minimum, bool allowLegacyFloor = false)
    {
      if (signed.Length > 2097152) throw new InvalidDataException("Manifest too large");
      var envelope = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(signed));
      byte[] payloadBytes = Convert.FromBase64String((string)envelope["payload"]);
      byte[] sig = Convert.FromBase64String((string)envelope["signature"]);
      var verifier = new Ed25519Signer(); verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey), 0));
      verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length); if (!verifier.VerifySignature(sig)) throw new InvalidDataException("Invalid game manifest signature");
      var payload = Json().Deserialize<Dictionary<string, object>>(Utf8.GetString(payloadBytes));
      // Sequence is read before the version check, and SignedNumber rejects any value that is not
      // a boxed int or long.
      var release = new Release { Id = (string)payload["releaseId"], Sequence = SignedNumber(payload["sequence"]), Signed = signed }; if (SignedNumber(payload["version"]) != 1) throw new InvalidDataException("Manifest protocol");
      release.PlatformEpoch = payload.TryGetValue("platformEpoch", out object platformEpochValue) ? checked((int)SignedNumber(platformEpochValue)) : 0;
      release.ChunkProtocol = payload.TryGetValue("chunkProtocol", out object chunkProtocolValue) ? checked((int)SignedNumber(chunkProtocolValue)) : 0;
      // With no explicit channel, an id ending in "_test" or containing "_experimental_" counts as
      // "test" and any other id as "main".
      release.Channel = payload.TryGetValue("channel", out object channelValue) ? (string)channelValue : release.Id.EndsWith("_test") || release.Id.Contains("_experimental_") ? "test" : "main";
      if (release.Channel != InstallerTrust.Channel) throw new InvalidDataException("Signed installer channel mismatch");
      if (release.PlatformEpoch != 0 && release.PlatformEpoch != InstallerTrust.PlatformEpoch) throw new InvalidDataException("Unknown platform epoch");
      if (release.Sequence < minimum || !Regex.IsMatch(release.Id, @"\A[A-Za-z0-9_]+\z")) throw new InvalidDataException("Outdated or invalid game release");
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (object raw in (System.Collections.IEnumerable)payload["files"])
      {
        var f = (Dictionary<string, object>)raw;
        var g = new GameFile { Name = (string)f["fileName"], Hash = (string)f["hash"], Size = SignedNumber(f["size"]) };
        // Names are unique without regard to case, hashes must be 64 lowercase hex digits, and
        // each size runs from 0 to 2L << 30, which is 2147483648 bytes.
        ValidateName(g.Name); if (!names.Add(g.Name) || !Regex.IsMatch(g.Hash, @"\A[0-9a-f]{64}\z") || g.Size < 0 || g.Size > (2L << 30)) throw new InvalidDataException("Invalid or duplicate game file");
        if (g.Name.Equals("Lost_patcher.exe", StringComparison.OrdinalIgnoreCase) || g.Name.Equals("installation-release.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Reserved installer filename");
        release.Files.Add(g);
      }
      // The total size limit 32L << 30 is 34359738368 bytes.
      if (release.Files.Count > 4000 || release.Files.Sum(x => x.Size) > (32L << 30) || !names.Contains("bin_metin2.exe")) throw new InvalidDataException("Incomplete game release");
      var templates = new HashSet<string>(StringComparer.Ordinal);
      if (payload.TryGetValue("mutableTemplates", out object templatesValue)) {
        foreach (object raw in (System.Collections.IEnumerable)templatesValue) {
          var template = (Dictionary<string, object>)raw; string name = (string)template["fileName"], format = (string)template["format"];
          string expected = name == "config/loca.cfg" ? "locale" : name == "config/locale.cfg" ? "legacy-locale" :
            name == "config/mouse.cfg" || name == "mouse.cfg" ? "mouse" : null;
          var file = release.Files.FirstOrDefault(x => x.Name == name);
          // Allowed only in the current platform epoch, for up to four distinct known names whose
          // format fits the name and which are listed in files. The 128-character base64 limit
          // holds the decoded seed to 96 bytes.
          if (release.PlatformEpoch != InstallerTrust.PlatformEpoch || expected == null || format != expected || !templates.Add(name) || templates.Count > 4 || file == null ||
              ((string)template["initial"]).Length > 128) throw new InvalidDataException("Invalid signed preference policy");
          byte[] bytes = Convert.FromBase64String((string)template["initial"]);
          // Set before the checks below because ValidPreference reads this format; if a check
          // fails, the whole Verify call throws.
          file.PreferenceFormat = format;
          if (bytes.Length != file.Size || BytesDigest(bytes) != file.Hash || !ValidPreference(file, bytes)) throw new InvalidDataException("Invalid preference seed");
        }
      }
      // A current-epoch release must use chunk protocol 2 and include the root pack and the player
      // module list.
      if (release.PlatformEpoch == InstallerTrust.PlatformEpoch) {
        var indexes = release.Files.Where(x => Regex.IsMatch(x.Name, @"\Apack/[^/]+\.idx\z")).ToList();
        // Each pack/X.idx needs pack/X.data and pack/X.idx.sig. The .sig names end in ".sig", so
        // the index pattern does not match them.
        bool authenticated = release.ChunkProtocol == 2 && release.Channel == InstallerTrust.Channel && indexes.Count != 0 &&
          names.Contains("pack/root.idx") && names.Contains("pack/root.data") &&
          names.Contains("lib/player_modules.inf") &&
          !indexes.Any(x => !names.Contains(x.Name.Substring(0, x.Name.Length - 4) + ".data") || !names.Contains(x.Name + ".sig"));
        if (!authenticated) throw new InvalidDataException("Incomplete authenticated platform release");
        // Any of these preference files listed in a current-epoch release must also have a signed
        // template.
        foreach (string critical in new[] { "config/loca.cfg", "config/locale.cfg", "config/mouse.cfg", "mouse.cfg" })
          if (names.Contains(critical) && !templates.Contains(critical)) throw new InvalidDataException("Missing signed preference policy");
      }
      else if (!allowLegacyFloor || !names.Contains("pack/root.idx") || !names.Contains("pack/root.data")) throw new InvalidDataException("Unsupported legacy platform");
      return release;
    }

    /// <summary>
    /// Requires exact size and hash, even for rows that have a preference format.
    /// </summary>
    public static bool MatchesExact(string path, GameFile row)
    {
      return File.Exists(path) && new FileInfo(path).Length == row.Size && row.Hash.Equals(Digest(path), StringComparison.Ordinal);
    }
    /// <summary>
    /// Takes only boxed int or long values from the deserializer, so any other numeric type is
    /// rejected.
    /// </summary>
    static long SignedNumber(object value) { if (!(value is int) && !(value is long)) throw new InvalidDataException("Non-integral signed number"); return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Accepts at most 64 bytes of tab, CR, LF or printable ASCII, trimmed and split on whitespace
    /// runs.
    /// </summary>
    public static bool ValidPreference(GameFile row, byte[] bytes) {
      if (bytes.Length > 64 || bytes.Any(b => b != 9 && b != 10 && b != 13 && (b < 32 || b > 126))) return false;
      string[] parts = Regex.Split(Encoding.ASCII.GetString(bytes).Trim(), @"\s+");
      // Mouse content is two single digits from 0 to 5, for example "3 2".
      if (row.PreferenceFormat == "mouse") return parts.Length == 2 && parts.All(x => Regex.IsMatch(x, @"\A[0-5]\z"));
      // Legacy locale content must begin with "10002". "10002 1250 pl" becomes ["1250", "pl"] and
      // is then checked against the language list as "1250 pl".
      if (row.PreferenceFormat == "legacy-locale") { if (parts.Length != 3 || parts[0] != "10002") return false; parts = parts.Skip(1).ToArray(); }
      var languages = new[] { "1256 ro","1252 en","1252 de","1252 es","1252 fr","1252 pt","1252 it","1250 pl","1250 cz","1250 hu","1254 tr" };
      return parts.Length == 2 && languages.Contains(String.Join(" ", parts));
    }
    /// <summary>
    /// Lowercase hex SHA-256, the same form Verify requires of manifest hashes.
    /// </summary>
    static string BytesDigest(byte[] bytes) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    public static string Digest(string path)
    {
      using (var sha = SHA256.Create())
      using (var stream = File.OpenRead(path))
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// For preference rows, any file of 64 bytes or fewer with valid content matches even if its
    /// hash differs from the signed seed; other rows need exact size and hash.
    /// </summary>
    public static bool Matches(string path, GameFile row)
    {
      if (row.PreferenceFormat != null) return File.Exists(path) && new FileInfo(path).Length <= 64 && ValidPreference(row, File.ReadAllBytes(path));
      return File.Exists(path) && new FileInfo(path).Length == row.Size && Digest(path) == row.Hash;
    }

    /// <summary>
    /// Returns the full path for a validated name under root, or throws if the path leaves root or
    /// passes through a reparse point.
    /// </summary>
    public static string Child(string root, string name)
    {
      ValidateName(name);
      // The trailing separator stops a root such as C:\game from prefix-matching C:\gameX.
      string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string candidate = Path.GetFullPath(Path.Combine(fullRoot, name.Replace('/', Path.DirectorySeparatorChar)));
      if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path outside staging directory");
      // Walks from the candidate's parent up to and including root itself and rejects any existing
      // directory that is a reparse point.
      for (string p = Path.GetDirectoryName(candidate); p != null && p.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p))
        if (Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe staging link");
      // An existing target file that is itself a reparse point is rejected too.
      if (File.Exists(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe staging file link");
      return candidate;
    }
  }

  /// <summary>
  /// Three plain public values; nothing here keeps Done within Total.
  /// </summary>
  public sealed class Status
  {
    public long Done;
    public long Total;
    public string Name;
  }
}
