/*
 * Supplies the shared test fixtures: an Ed25519 key pair made fresh each run, helpers that sign
 * payloads into the envelope format the parsers read, builders for release manifests and file
 * entries, and a fake HTTP handler. Because the key is generated here, data it signs verifies only
 * against PublicKey and is refused by any built-in key. The refusal tests rely on this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace GarlaVio.Tests
{
	/// <summary>
	/// Signs test data with a key made here, never with the maker's.
	/// </summary>
	static class Signed
	{
		/// <summary>
		/// Created once per test run, when the class is first used.
		/// </summary>
		static readonly AsymmetricCipherKeyPair Pair = NewPair();
		/// <summary>
		/// Base64 of the raw public key bytes, the form that Integrity.Verify and Protocol.Verify
		/// take.
		/// </summary>
		public static readonly string PublicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)Pair.Public).GetEncoded());

		static AsymmetricCipherKeyPair NewPair()
		{
			var generator = new Ed25519KeyPairGenerator();
			generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
			return generator.GenerateKeyPair();
		}

		public static byte[] Envelope(string payload)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(payload);
			var signer = new Ed25519Signer();
			signer.Init(true, Pair.Private);
			signer.BlockUpdate(bytes, 0, bytes.Length);
			// The signature covers the exact UTF-8 bytes that are base64-encoded into payload, so
			// any change to the decoded payload breaks it.
			return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(bytes) + "\",\"signature\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}");
		}

		public static string Hash(string content)
		{
			// Lowercase hex without separators, the same form the downloader tests compute for
			// their bodies.
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(content))).Replace("-", "").ToLowerInvariant();
		}

		public static Dictionary<string, object> File(string name, string content = null)
		{
			// By default the described content is the file's own name, matching the zip members
			// the launcher tests write.
			content = content ?? name;
			return new Dictionary<string, object> { { "fileName", name }, { "hash", Hash(content) }, { "size", content.Length } };
		}

		/// <summary>
		/// A complete epoch-3 release payload; edit changes it before it is signed.
		/// </summary>
		public static byte[] Release(Action<Dictionary<string, object>> edit = null, params string[] more)
		{
			var files = new[] { "bin_metin2.exe", "pack/root.idx", "pack/root.idx.sig", "pack/root.data", "lib/player_modules.inf" }.Concat(more).Select(x => File(x)).ToList();
			var payload = new Dictionary<string, object> { { "version", 1 }, { "releaseId", "release_1" }, { "sequence", 2000000000L }, { "platformEpoch", 3 }, { "chunkProtocol", 2 }, { "files", files } };
			// Edits run before serialisation, so the signature covers them.
			if (edit != null) edit(payload);
			return Envelope(new JavaScriptSerializer().Serialize(payload));
		}

		public static void Refused(string message, Action call)
		{
			// Any exception type is accepted; only the message is compared.
			Assert.Equal(message, Assert.ThrowsAny<Exception>(call).Message);
		}
	}

	/// <summary>
	/// Serves one body for every URL, honouring a single Range, and records each request's range.
	/// </summary>
	sealed class Server : HttpMessageHandler
	{
		readonly byte[] body;
		/// <summary>
		/// Guarded by a lock because each request is handled on its own thread-pool task.
		/// </summary>
		public readonly List<string> Ranges = new List<string>();
		/// <summary>
		/// Number of upcoming requests to fail. Each request decrements it and throws while the
		/// result is zero or more, so a value of 1 fails only the first request.
		/// </summary>
		public int Failures;
		public bool BadRanges;
		public Server(byte[] body) { this.body = body; }

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
		{
			return Task.Run(() =>
			{
				// The request is logged before the failure check, so failed attempts also appear
				// in Ranges.
				lock (Ranges) Ranges.Add(request.Headers.Range == null ? "full" : request.Headers.Range.ToString());
				if (Interlocked.Decrement(ref Failures) >= 0) throw new HttpRequestException("Connection reset");
				if (request.Headers.Range == null) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
				// Single throws on a multi-range request, and Value requires both ends of the
				// range to be set.
				var range = request.Headers.Range.Ranges.Single();
				long from = range.From.Value, to = range.To.Value;
				// The range is inclusive, so bytes=0-0 returns 1 byte.
				var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body, (int)from, (int)(to - from + 1)) };
				// BadRanges reports one past the real end, so a probe for 0-0 claims 0-1. The
				// total is always the full body length.
				response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, BadRanges ? to + 1 : to, body.Length);
				return response;
			});
		}
	}
}
