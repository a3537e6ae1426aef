/*
 * Checks the signed patcher descriptor parser and its ordering rules. Payload writes the
 * descriptor JSON by hand, with defaults that make a valid descriptor, so one argument can inject
 * one bad token, key or value. Verify wraps the payload in a test-key envelope before parsing.
 */
using System.Text;
using LostSelfUpdate;
using Xunit;

namespace GarlaVio.Tests
{
	public class ProtocolTests
	{
		static string Payload(string sequence = "5", string version = "0.5.3", string runtime = Protocol.Runtime, string extra = "", string size = "10")
		{
			// The extra text lands inside the top-level object, right after the asar field.
			return "{\"schema\":1,\"kind\":\"lost-patcher-update\",\"channel\":\"main\",\"sequence\":" + sequence + ",\"releaseId\":\"patcher_5\",\"version\":\"" + version + "\"," +
				"\"compatibility\":{\"contract\":\"lost-windows-patcher-asar-v1\",\"platformEpoch\":3,\"chunkProtocol\":2,\"runtimeSha256\":\"" + runtime + "\",\"bridgeSha256\":\"" + Protocol.Bridge + "\",\"helperProtocol\":1}," +
				"\"asar\":{\"sha256\":\"" + new string('a', 64) + "\",\"size\":" + size + "}" + extra + "}";
		}

		static Descriptor Verify(string payload) { return Protocol.Verify(Signed.Envelope(payload), Signed.PublicKey); }

		[Fact]
		public void VerifyAcceptsCanonicalDescriptorOnly()
		{
			Descriptor good = Verify(Payload());
			Assert.Equal("0.5.3", good.Version);
			Assert.Equal(10, good.Size);
			// Without the test key argument, the parser falls back to its own key, which cannot
			// verify this signature.
			Signed.Refused("Invalid Ed25519 signature", () => Protocol.Verify(Signed.Envelope(Payload())));
			Signed.Refused("Duplicate or invalid JSON key", () => Verify(Payload(extra: ",\"schema\":1")));
			// A negative sequence and a fractional size are both refused as noncanonical tokens.
			Signed.Refused("Noncanonical JSON token", () => Verify(Payload(sequence: "-5")));
			Signed.Refused("Noncanonical JSON token", () => Verify(Payload(size: "10.5")));
			Signed.Refused("Unknown or missing fields", () => Verify(Payload(extra: ",\"note\":1")));
			Signed.Refused("Incompatible patcher", () => Verify(Payload(runtime: new string('0', 64))));
			// Inserts a space at the start of the base64 payload text and leaves the rest of the
			// envelope unchanged. The parser must refuse it rather than skip the whitespace.
			string envelope = Encoding.UTF8.GetString(Signed.Envelope(Payload())).Replace("\"payload\":\"", "\"payload\":\" ");
			Signed.Refused("Noncanonical base64", () => Protocol.Verify(Encoding.UTF8.GetBytes(envelope), Signed.PublicKey));
		}

		[Fact]
		public void SuccessorRefusesRollbackAndEquivocation()
		{
			Descriptor previous = Verify(Payload());
			// Sequence 6 with the same version succeeds by returning without throwing.
			Protocol.Successor(Verify(Payload(sequence: "6")), previous);
			Signed.Refused("Patcher rollback rejected", () => Protocol.Successor(Verify(Payload(sequence: "4")), previous));
			// A higher sequence is still a rollback if its version is lower.
			Signed.Refused("Patcher rollback rejected", () => Protocol.Successor(Verify(Payload(sequence: "6", version: "0.5.2")), previous));
			// The same sequence 5 with a different size means two different descriptors claim one
			// sequence.
			Signed.Refused("Patcher sequence equivocation", () => Protocol.Successor(Verify(Payload(size: "11")), previous));
		}

		[Fact]
		public void VersionNeedsThreePlainParts()
		{
			Assert.Equal(new System.Version(1, 2, 3), Protocol.Version("1.2.3"));
			// A leading zero in any part is refused.
			Signed.Refused("Invalid semantic version", () => Protocol.Version("1.02.3"));
			Signed.Refused("Invalid semantic version", () => Protocol.Version("1.2"));
		}
	}
}
