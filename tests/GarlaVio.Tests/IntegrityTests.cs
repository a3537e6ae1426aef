/*
 * Checks manifest verification, preference handling and path mapping in Integrity, using releases
 * that Signed.Release builds and signs with the test key. Each refusal case changes one thing in
 * an otherwise valid payload and asserts the exact exception message. The change comes either
 * through an edit callback or by appending extra file names. The preference tests tie three pieces
 * together: a signed template giving a file's format and seed, ValidPreference judging content by
 * that format, and Matches accepting an edited preference file whose listed hash no longer fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarlaVio;
using Xunit;

namespace GarlaVio.Tests
{
	public class IntegrityTests
	{
		/// <summary>
		/// Verifies against the test key with 1000 as the third argument. The default release
		/// sequence of 2000000000 passes, while 999 is refused below.
		/// </summary>
		static Release Verify(byte[] signed, bool legacy = false) { return Integrity.Verify(signed, Signed.PublicKey, 1000, legacy); }

		static void Edit(Dictionary<string, object> payload, string name, Action<Dictionary<string, object>> change)
		{
			// Single throws if the name is absent or listed twice, so the edit always hits exactly
			// one entry.
			change(((List<Dictionary<string, object>>)payload["files"]).Single(x => (string)x["fileName"] == name));
		}

		[Fact]
		public void VerifyAcceptsSignedEpochThreeRelease()
		{
			Release release = Verify(Signed.Release());
			Assert.Equal("release_1", release.Id);
			// Files come back in the same order the payload lists them.
			Assert.Equal(new[] { "bin_metin2.exe", "pack/root.idx", "pack/root.idx.sig", "pack/root.data", "lib/player_modules.inf" }, release.Files.Select(x => x.Name));
		}

		[Fact]
		public void VerifyRefusesUntrustedReleases()
		{
			// The installer's own key cannot verify data signed with the per-run test key.
			Signed.Refused("Invalid game manifest signature", () => Integrity.Verify(Signed.Release(), InstallerTrust.PublicKey, 0));
			// The default payload has no channel field and passes. Setting channel to test, or
			// adding a _test suffix to the release id, is refused as a mismatch.
			Signed.Refused("Signed installer channel mismatch", () => Verify(Signed.Release(p => p["channel"] = "test")));
			Signed.Refused("Signed installer channel mismatch", () => Verify(Signed.Release(p => p["releaseId"] = "release_1_test")));
			Signed.Refused("Outdated or invalid game release", () => Verify(Signed.Release(p => p["sequence"] = 999)));
			Signed.Refused("Unknown platform epoch", () => Verify(Signed.Release(p => p["platformEpoch"] = 2)));
			// Epoch 0 is refused unless the legacy flag is set; with the flag it is accepted and
			// reported unchanged.
			Signed.Refused("Unsupported legacy platform", () => Verify(Signed.Release(p => p["platformEpoch"] = 0)));
			Assert.Equal(0, Verify(Signed.Release(p => p["platformEpoch"] = 0), true).PlatformEpoch);
		}

		[Fact]
		public void VerifyRefusesBadFileLists()
		{
			Signed.Refused("Unapproved managed filename", () => Verify(Signed.Release(null, "setup.exe")));
			Signed.Refused("Unsafe game filename", () => Verify(Signed.Release(null, "lib/a:b.py")));
			Signed.Refused("Unsafe game path", () => Verify(Signed.Release(null, "lib/../a.py")));
			// Names that differ only in letter case count as duplicates.
			Signed.Refused("Invalid or duplicate game file", () => Verify(Signed.Release(null, "lib/a.py", "lib/A.py")));
			// An index file needs both its .sig and its .data companion, and either one missing is
			// refused.
			Signed.Refused("Incomplete authenticated platform release", () => Verify(Signed.Release(null, "pack/x.idx", "pack/x.data")));
			Signed.Refused("Incomplete authenticated platform release", () => Verify(Signed.Release(null, "pack/x.idx", "pack/x.idx.sig")));
		}

		static Dictionary<string, object> Template(string format, string seed)
		{
			// The seed is stored base64-encoded under the initial key.
			return new Dictionary<string, object> { { "fileName", "config/mouse.cfg" }, { "format", format }, { "initial", Convert.ToBase64String(Encoding.ASCII.GetBytes(seed)) } };
		}

		static byte[] WithMouse(string listed, string format, string seed)
		{
			// Appends config/mouse.cfg, rewrites its listed hash and size to describe the listed
			// text, and attaches one template with the given format and seed.
			return Signed.Release(p => { Edit(p, "config/mouse.cfg", f => { f["hash"] = Signed.Hash(listed); f["size"] = listed.Length; }); p["mutableTemplates"] = new[] { Template(format, seed) }; }, "config/mouse.cfg");
		}

		[Fact]
		public void VerifyChecksPreferenceTemplates()
		{
			Assert.Equal("mouse", Verify(WithMouse("3 2", "mouse", "3 2")).Files.Single(x => x.Name == "config/mouse.cfg").PreferenceFormat);
			// A locale template on the mouse file is refused as a policy error rather than a seed
			// error.
			Signed.Refused("Invalid signed preference policy", () => Verify(WithMouse("3 2", "locale", "3 2")));
			// The seed must agree with the listed content and be a valid value for its format.
			// Here 2 3 differs from the listed 3 2; in the next case, 9 9 matches its listing but
			// is refused anyway.
			Signed.Refused("Invalid preference seed", () => Verify(WithMouse("3 2", "mouse", "2 3")));
			Signed.Refused("Invalid preference seed", () => Verify(WithMouse("9 9", "mouse", "9 9")));
			// Without a template, the mouse file cannot be listed at all.
			Signed.Refused("Missing signed preference policy", () => Verify(Signed.Release(null, "config/mouse.cfg")));
		}

		[Fact]
		public void ValidPreferenceKnowsEachFormat()
		{
			Func<string, string, bool> valid = (format, text) => Integrity.ValidPreference(new GameFile { PreferenceFormat = format }, Encoding.ASCII.GetBytes(text));
			Assert.True(valid("mouse", "3 2"));
			// A trailing CRLF is accepted in locale content.
			Assert.True(valid("locale", "1252 en\r\n"));
			Assert.True(valid("legacy-locale", "10002 1252 en"));
			Assert.False(valid("mouse", "3 6"));
			Assert.False(valid("mouse", "3"));
			Assert.False(valid("locale", "1252 xx"));
			// legacy-locale needs one more leading field than locale, so the two-field form is
			// refused.
			Assert.False(valid("legacy-locale", "1252 en"));
			Assert.False(valid("locale", ""));
		}

		[Fact]
		public void MatchesAcceptsEditedPreferencesOnly()
		{
			string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), path = Integrity.Child(root, "config/mouse.cfg");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "1 4");
			// The file holds 1 4, not the listed 3 2. With the mouse format the edited file is
			// still accepted; without a format it is not. A hash of 1 4 matches directly.
			Assert.True(Integrity.Matches(path, new GameFile { Name = "config/mouse.cfg", Hash = Signed.Hash("3 2"), Size = 3, PreferenceFormat = "mouse" }));
			Assert.False(Integrity.Matches(path, new GameFile { Name = "config/mouse.cfg", Hash = Signed.Hash("3 2"), Size = 3 }));
			Assert.True(Integrity.Matches(path, new GameFile { Name = "config/mouse.cfg", Hash = Signed.Hash("1 4"), Size = 3 }));
		}

		[Fact]
		public void ChildRefusesUnsafeNames()
		{
			string root = Path.Combine(Path.GetTempPath(), "game");
			// Forward slashes in the name become platform separators under the root.
			Assert.Equal(Path.Combine(root, "lib", "a.py"), Integrity.Child(root, "lib/a.py"));
			Signed.Refused("Unsafe game path", () => Integrity.Child(root, "lib/../../a.py"));
			// NUL is a reserved Windows device name and is refused even with extensions after it.
			Signed.Refused("Unsafe game path", () => Integrity.Child(root, "lib/NUL.txt.py"));
			// A plain name outside the approved set is refused with its own message.
			Signed.Refused("Unapproved managed filename", () => Integrity.Child(root, "readme.txt"));
		}
	}
}
