/*
 * Verifies signed JSON release documents before anything trusts them. Each document is an envelope
 * holding a base64 payload and its Ed25519 signature. Envelope checks the envelope with a strict
 * JSON pre-scan, verifies the signature, and only then parses the payload. Verify turns a patcher
 * release into a Descriptor, and Successor compares two descriptors to reject rollback.
 * GameBootstrap checks a game file manifest in the same way. LoadCrypto must run before Envelope
 * is first called, because the signer types come from an assembly embedded as a resource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LostSelfUpdate
{
	/// <summary>
	/// Filled only by Verify. Signed keeps the whole envelope, and Payload keeps the exact signed
	/// bytes that Successor compares.
	/// </summary>
	internal sealed class Descriptor
	{
		internal long Sequence;
		internal string Version;
		internal string Hash;
		internal long Size;
		internal byte[] Signed;
		internal byte[] Payload;
	}

	internal static class Protocol
	{
		/// <summary>
		/// Verify uses this key by default, and GameBootstrap always uses it. It is the base64 of a
		/// raw 32-byte Ed25519 public key.
		/// </summary>
		internal const string PublicKey = "0GFi3bYLHjwfY6I4VrR6V+xI2daaBgVE3YMOmsDRK6E=";
		internal const string Runtime = "c99a56d653220a8bf209b0b9ae2424ec1f1580946d1bf3395a968eb211a4f1b5";
		internal const string Bridge = "57fa20577abf3e9f00309682aa76eaf17d2a17299c55e03112e3902a6351c1a8";
		/// <summary>
		/// The second argument makes invalid UTF-8 throw instead of being replaced silently.
		/// </summary>
		internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

		internal static string Hash(byte[] body)
		{
			// Produces 64 lowercase hex characters with no dashes, the same form the manifests'
			// hash fields must match.
			using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
		}

		internal static void LoadCrypto()
		{
			// The handler answers only for BouncyCastle.Cryptography and returns null for every
			// other name, so other resolution proceeds as usual.
			AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
			{
				AssemblyName name = new AssemblyName(args.Name);
				if (name.Name != "BouncyCastle.Cryptography") return null;
				using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("lost.crypto"))
				{
					if (input == null) throw new IOException("Missing verified cryptography dependency");
					byte[] body = new byte[input.Length]; int offset = 0; int read;
					while (offset < body.Length && (read = input.Read(body, offset, body.Length - offset)) > 0) offset += read;
					// Read may return fewer bytes than asked, hence the loop. A stream that ends
					// before its Length throws.
					if (offset != body.Length) throw new IOException("Incomplete crypto dependency");
					return Assembly.Load(body);
				}
			};
		}

		internal static Dictionary<string, object> Json(byte[] bytes, int limit)
		{
			// The byte limit is checked before decoding. Scan then rejects duplicate keys,
			// noncanonical numbers and trailing input before the serializer sees the text.
			if (bytes.Length > limit) throw new InvalidDataException("Oversized JSON");
			string text = Utf8.GetString(bytes);
			new Scan(text).Check();
			return new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 32 }.Deserialize<Dictionary<string, object>>(text);
		}

		private static void Keys(Dictionary<string, object> d, params string[] keys)
		{
			// A count equal to keys.Length with every key present means no key is missing and none
			// is extra. A JSON null arrives as null and also fails.
			if (d == null || d.Count != keys.Length || keys.Any(k => !d.ContainsKey(k))) throw new InvalidDataException("Unknown or missing fields");
		}

		private static byte[] Base64(object input)
		{
			string text = input as string;
			if (text == null) throw new InvalidDataException("Invalid base64");
			byte[] value = Convert.FromBase64String(text);
			// The round-trip rejects every text that re-encodes differently, such as text with
			// whitespace or nonzero padding bits, so each byte string has one accepted form.
			if (Convert.ToBase64String(value) != text) throw new InvalidDataException("Noncanonical base64");
			return value;
		}

		private static long Integer(object input)
		{
			// The serializer yields int or long for whole numbers. Strings and decimals fail here,
			// and the range is capped at 2^53−1, the largest integer a double holds exactly.
			if (!(input is int) && !(input is long)) throw new InvalidDataException("Invalid integer");
			long value = Convert.ToInt64(input);
			if (value < 0 || value > 9007199254740991L) throw new InvalidDataException("Unsafe integer");
			return value;
		}

		internal static Version Version(string text)
		{
			// Requires exactly three numeric parts without leading zeros. "1.2.3" passes, while
			// "01.2.3" and "1.2" throw.
			if (text == null || !Regex.IsMatch(text, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z")) throw new InvalidDataException("Invalid semantic version");
			return new Version(text);
		}

		private static Dictionary<string, object> Envelope(byte[] bytes, int limit, string key, out byte[] payload)
		{
			Dictionary<string, object> envelope = Json(bytes, limit);
			Keys(envelope, "payload", "signature");
			payload = Base64(envelope["payload"]);
			byte[] signature = Base64(envelope["signature"]);
			Ed25519Signer verifier = new Ed25519Signer();
			verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(key), 0));
			verifier.BlockUpdate(payload, 0, payload.Length);
			// The payload is parsed only after the signature over its decoded bytes checks out. A
			// signature that is not 64 bytes long is refused.
			if (signature.Length != 64 || !verifier.VerifySignature(signature)) throw new InvalidDataException("Invalid Ed25519 signature");
			return Json(payload, limit);
		}

		internal static Descriptor Verify(byte[] bytes, string key = PublicKey)
		{
			byte[] payload;
			Dictionary<string, object> d = Envelope(bytes, 65536, key, out payload);
			// Each field must be present with nothing extra. A field of the wrong JSON type fails
			// its cast with InvalidCastException rather than InvalidDataException.
			Keys(d, "schema", "kind", "channel", "sequence", "releaseId", "version", "compatibility", "asar");
			if (Integer(d["schema"]) != 1 || (string)d["kind"] != "lost-patcher-update" || (string)d["channel"] != "main" ||
				Integer(d["sequence"]) < 1 || !Regex.IsMatch((string)d["releaseId"], @"\A[A-Za-z0-9_]{1,100}\z")) throw new InvalidDataException("Invalid patcher release");
			Version((string)d["version"]);
			Dictionary<string, object> c = (Dictionary<string, object>)d["compatibility"];
			Keys(c, "contract", "platformEpoch", "chunkProtocol", "runtimeSha256", "bridgeSha256", "helperProtocol");
			if ((string)c["contract"] != "lost-windows-patcher-asar-v1" || Integer(c["platformEpoch"]) != 3 || Integer(c["chunkProtocol"]) != 2 ||
				Integer(c["helperProtocol"]) != 1 || (string)c["runtimeSha256"] != Runtime || (string)c["bridgeSha256"] != Bridge) throw new InvalidDataException("Incompatible patcher");
			Dictionary<string, object> a = (Dictionary<string, object>)d["asar"];
			Keys(a, "sha256", "size");
			long size = Integer(a["size"]);
			// Size must be between 1 and 33554432 bytes (32 MiB), and the hash must be 64
			// lowercase hex characters.
			if (!Regex.IsMatch((string)a["sha256"], @"\A[a-f0-9]{64}\z") || size < 1 || size > 33554432L) throw new InvalidDataException("Invalid ASAR");
			return new Descriptor { Sequence = Integer(d["sequence"]), Version = (string)d["version"], Hash = (string)a["sha256"], Size = size, Signed = bytes, Payload = payload };
		}

		internal static void Successor(Descriptor next, Descriptor previous)
		{
			// For example, from sequence 5 at 1.4.0, a release with sequence 6 at 1.3.9 is
			// rejected. A same-version release with a higher sequence is accepted.
			if (next.Sequence < previous.Sequence || Version(next.Version) < Version(previous.Version)) throw new InvalidDataException("Patcher rollback rejected");
			// An equal sequence is accepted only for byte-identical payloads, so one sequence
			// number cannot name two different releases.
			if (next.Sequence == previous.Sequence && !next.Payload.SequenceEqual(previous.Payload)) throw new InvalidDataException("Patcher sequence equivocation");
		}

		/// <summary>
		/// Keys is not applied here, so extra fields are allowed and a missing field throws
		/// KeyNotFoundException. The size limit is 2 MiB.
		/// </summary>
		internal static void GameBootstrap(byte[] bytes)
		{
			byte[] payload;
			Dictionary<string, object> m = Envelope(bytes, 2097152, PublicKey, out payload);
			if (Integer(m["version"]) != 1 || Integer(m["platformEpoch"]) != 3 || Integer(m["chunkProtocol"]) != 2 || (string)m["channel"] != "main" ||
				Integer(m["sequence"]) < 1792445541L || !Regex.IsMatch((string)m["releaseId"], @"\A[A-Za-z0-9_]+\z")) throw new InvalidDataException("Unsupported game bootstrap");
			HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int files = 0; long total = 0;
			foreach (object f in (IEnumerable)m["files"])
			{
				Dictionary<string, object> file = (Dictionary<string, object>)f; files++;
				string name = (string)file["fileName"];
				// The rules for a name are: allowed characters only, no empty, "." or ".."
				// segment, no segment ending in a dot or space, no device name such as CON or
				// com1.txt, and no case-insensitive duplicate. Each file may be at most 2 GiB.
				if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_./ -]+\z") || name.Split('/').Any(p => p.Length == 0 || p == "." || p == ".." ||
					p.EndsWith(".") || p.EndsWith(" ") || Regex.IsMatch(p, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase)) ||
					!names.Add(name) || !Regex.IsMatch((string)file["hash"], @"\A[a-f0-9]{64}\z") || Integer(file["size"]) > 2147483648L)
				{
					throw new InvalidDataException("Invalid game manifest");
				}
				total += Integer(file["size"]);
			}
			// The manifest is limited to 4000 files and 32 GiB in total. Lookups ignore case
			// because of the set's comparer. Every pack index needs both partners: pack/root.idx
			// requires pack/root.idx.sig and pack/root.data.
			if (files > 4000 || total > 34359738368L || !names.Contains("bin_metin2.exe") || !names.Contains("pack/root.idx") ||
				!names.Contains("pack/root.data") || !names.Contains("lib/player_modules.inf") ||
				names.Where(n => Regex.IsMatch(n, @"\Apack/[^/]+\.idx\z", RegexOptions.IgnoreCase)).Any(n => !names.Contains(n + ".sig") || !names.Contains(n.Substring(0, n.Length - 4) + ".data")))
			{
				throw new InvalidDataException("Incomplete game manifest");
			}
		}

		/// <summary>
		/// A grammar check that runs before deserialization. It rejects duplicate keys within an
		/// object, compared after unescaping, as well as nesting past the limit and trailing input.
		/// </summary>
		private sealed class Scan
		{
			private string s; private int i; private int depth;
			internal Scan(string text) { s = text; }
			private void Space() { while (i < s.Length && " \r\n\t".IndexOf(s[i]) >= 0) i++; }
			private string Str()
			{
				int start = i++;
				while (i < s.Length)
				{
					// A backslash skips the escaped character. The quoted text is then decoded by
					// the serializer, which also rejects bad escapes.
					if (s[i] == '\\') { i += 2; continue; }
					if (s[i++] == '"') return new JavaScriptSerializer().Deserialize<string>(s.Substring(start, i - start));
				}
				throw new InvalidDataException("Invalid JSON string");
			}
			private void Value()
			{
				// Depth counts scalars too, so a scalar inside 32 nested containers is rejected.
				Space(); if (++depth > 32 || i >= s.Length) throw new InvalidDataException("Invalid JSON nesting");
				if (s[i] == '{')
				{
					i++; Space(); HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
					if (i < s.Length && s[i] != '}') for (;;)
					{
						Space(); if (i >= s.Length || s[i] != '"' || !seen.Add(Str())) throw new InvalidDataException("Duplicate or invalid JSON key");
						Space(); if (i >= s.Length || s[i++] != ':') throw new InvalidDataException("Invalid JSON object");
						// After a comma the loop demands another key, so a trailing comma before }
						// throws. In arrays, a trailing comma leaves an empty token that fails the
						// check below.
						Value(); Space(); if (i < s.Length && s[i] == ',') { i++; continue; } break;
					}
					if (i >= s.Length || s[i++] != '}') throw new InvalidDataException("Invalid JSON object");
				}
				else if (s[i] == '[')
				{
					i++; Space(); if (i < s.Length && s[i] != ']') for (;;) { Value(); Space(); if (i < s.Length && s[i] == ',') { i++; continue; } break; }
					if (i >= s.Length || s[i++] != ']') throw new InvalidDataException("Invalid JSON array");
				}
				else if (s[i] == '"') Str();
				else
				{
					int start = i;
					while (i < s.Length && " \r\n\t,]}".IndexOf(s[i]) < 0) i++;
					string token = s.Substring(start, i - start);
					// Only non-negative integers without leading zeros, true, false and null pass.
					// "1.5", "-1", "1e3" and "01" all throw.
					if (!Regex.IsMatch(token, @"\A(?:0|[1-9][0-9]*|true|false|null)\z")) throw new InvalidDataException("Noncanonical JSON token");
				}
				depth--;
			}
			/// <summary>
			/// The whole input must be a single value followed only by whitespace. Empty input
			/// throws inside Value.
			/// </summary>
			internal void Check() { Value(); Space(); if (i != s.Length) throw new InvalidDataException("Trailing JSON input"); }
		}
	}
}
