/*
 * Exercises the downloader against an in-memory HTTP handler that serves one byte array for every
 * URL and logs each request's Range header. Tests can therefore assert both the bytes written to
 * disk and the exact pattern of requests. Fetch and Extract are helpers: each builds a file or
 * zip, runs one downloader call, and checks the output matches. They return or throw whatever the
 * downloader reports. Every path is a fresh random name under the temp folder, so tests do not
 * collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarlaVio;
using Xunit;

namespace GarlaVio.Tests
{
	public class DownloaderTests
	{
		/// <summary>
		/// Only builds a unique path and creates nothing, so each caller decides whether the
		/// directory should exist.
		/// </summary>
		static string Temp() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

		[Fact]
		public async Task PrepareRefusesForeignManifestExistingStageAndUnmarkedInstall()
		{
			string stage = Temp(), installed = Temp();
			Directory.CreateDirectory(installed);
			// The served release is signed with the per-run test key rather than the trusted
			// installer key, so the signature check must fail.
			var e = await Assert.ThrowsAsync<InvalidDataException>(() => Downloader.Prepare(stage, installed, new Progress<Status>(), CancellationToken.None, new HttpClient(new Server(Signed.Release()))));
			Assert.Equal("Invalid game manifest signature", e.Message);
			// Repeating the call with the same stage path shows that the first call had already
			// created the staging directory before it failed on the signature.
			var again = await Assert.ThrowsAsync<IOException>(() => Downloader.Prepare(stage, installed, new Progress<Status>(), CancellationToken.None, new HttpClient(new Server(Signed.Release()))));
			Assert.Equal("Staging directory already exists", again.Message);
			// Placing the game executable in the chosen folder makes it look like an existing
			// installation the downloader did not create, which must be refused even with a fresh
			// stage.
			File.WriteAllText(Path.Combine(installed, "bin_metin2.exe"), "game");
			var unmarked = await Assert.ThrowsAsync<IOException>(() => Downloader.Prepare(Temp(), installed, new Progress<Status>(), CancellationToken.None, new HttpClient(new Server(Signed.Release()))));
			Assert.Equal("Please choose a new folder for this LOST installation.", unmarked.Message);
		}

		static async Task<List<string>> Fetch(int size, Action<Server> setup = null, string hash = null)
		{
			var body = new byte[size];
			// Seeding Random with the size gives repeatable content for each length.
			new Random(size).NextBytes(body);
			var server = new Server(body);
			if (setup != null) setup(server);
			// The lib folder does not exist yet, so Fetch has to create the parent directory
			// itself.
			string destination = Path.Combine(Temp(), "lib", "a.py");
			// Unless a hash is passed in, the row carries the lowercase hex SHA-256 of the body,
			// so verification passes.
			var row = new GameFile { Name = "lib/a.py", Size = size, Hash = hash ?? BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(body)).Replace("-", "").ToLowerInvariant() };
			await Downloader.Fetch(new HttpClient(server), new Uri("https://downloads.example/updates/files/lib/a.py"), destination, row, n => { }, CancellationToken.None);
			Assert.Equal(body, File.ReadAllBytes(destination));
			return server.Ranges;
		}

		[Fact]
		public async Task FetchStreamsSmallFilesAndChunksLargeOnes()
		{
			Assert.Equal(new[] { "full" }, await Fetch(1000));
			const int chunk = 16 * 1024 * 1024;
			// For 16777217 bytes the downloader sends three requests: a one-byte probe, one 16 MiB
			// chunk covering 0 to 16777215, and a final one-byte chunk at 16777216. Sorting by
			// length and then by text makes the comparison independent of the order the requests
			// arrive in.
			Assert.Equal(new[] { "bytes=0-0", "bytes=0-16777215", "bytes=16777216-16777216" }, (await Fetch(chunk + 1)).OrderBy(x => x.Length).ThenBy(x => x).ToArray());
			// A 206 whose Content-Range is off falls back to one full download.
			Assert.Equal(new[] { "bytes=0-0", "full" }, await Fetch(chunk + 1, s => s.BadRanges = true));
		}

		[Fact]
		public async Task FetchRetriesTransportErrorsButNotBadBodies()
		{
			// With one injected failure, the first request throws but is still logged, so a
			// successful retry leaves two full requests.
			Assert.Equal(new[] { "full", "full" }, await Fetch(1000, s => s.Failures = 1));
			// Sixty-four zeros never match the body's digest, so the downloaded file is rejected
			// with the row's name in the message.
			var e = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(1000, null, new string('0', 64)));
			Assert.Equal("Game file verification failed: lib/a.py", e.Message);
		}

		[Fact]
		public void FileUriUsesBundlesOnlyInEpochThree()
		{
			var row = new GameFile { Name = "data/sound/big hall.wav", Hash = new string('a', 64) };
			// Epoch 3 addresses content by hash under chunks/bundles, while epoch 0 uses the
			// file's own path with the space escaped as %20.
			Assert.Equal(InstallerTrust.PrincipalOrigin + "chunks/bundles/" + row.Hash + ".bin", Downloader.FileUri(new Release { PlatformEpoch = 3 }, row).AbsoluteUri);
			Assert.Equal(InstallerTrust.PrincipalOrigin + "files/data/sound/big%20hall.wav", Downloader.FileUri(new Release { PlatformEpoch = 0 }, row).AbsoluteUri);
		}

		static void Extract(string[] members, Func<string, GameFile> row, string hash = null)
		{
			string archive = Temp() + ".zip", data = Temp();
			// Each member's content is its own name in ASCII, which is what the exact row's size
			// and hash describe.
			using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
				foreach (string name in members)
					using (var stream = zip.CreateEntry(name).Open()) stream.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
			// The manifest is keyed by member name, and the expected archive digest defaults to
			// the real one.
			Downloader.ExtractLauncher(archive, data, hash ?? Integrity.Digest(archive), new FileInfo(archive).Length, members.Select(row).ToDictionary(x => x.Name), CancellationToken.None);
			// Only reached when extraction succeeds; the refused cases throw before this check.
			foreach (string name in members) Assert.Equal(name, File.ReadAllText(Path.Combine(data, name)));
		}

		[Fact]
		public void ExtractLauncherUnpacksOnlyListedSafeMembers()
		{
			// name.Length equals the byte count because all the names are ASCII.
			Func<string, GameFile> exact = name => new GameFile { Name = name, Size = name.Length, Hash = Signed.Hash(name) };
			Extract(new[] { "Lost_patcher.exe", "Patcher/resources/app.asar" }, exact);
			// The archive holds extra.dll but the manifest lists other.dll in its place, so the
			// unlisted member is refused.
			Signed.Refused("Unexpected launcher member", () => Extract(new[] { "Lost_patcher.exe", "Patcher/extra.dll" }, name => exact(name == "Patcher/extra.dll" ? "Patcher/other.dll" : name)));
			// A listed size of 1 against a 16-byte member is refused with the same message as an
			// unlisted name.
			Signed.Refused("Unexpected launcher member", () => Extract(new[] { "Lost_patcher.exe" }, name => new GameFile { Name = name, Size = 1, Hash = Signed.Hash(name) }));
			Signed.Refused("Unsafe launcher path", () => Extract(new[] { "Patcher/../x" }, exact));
			// A path under Patcher/user_data is refused just like a parent-directory escape.
			Signed.Refused("Unsafe launcher path", () => Extract(new[] { "Patcher/user_data/prefs" }, exact));
			Signed.Refused("Launcher archive integrity failure", () => Extract(new[] { "Lost_patcher.exe" }, exact, new string('0', 64)));
		}
	}
}
