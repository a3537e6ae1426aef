/*
 * Holds the fixed trust settings as constants. These are the update origins, a base64 public key,
 * a minimum sequence, an expected launcher size, an epoch and a channel, plus the address, SHA-256
 * and byte size of a launcher download.
 */
namespace GarlaVio
{
	public static class InstallerTrust
	{
		public const string PrincipalOrigin = "https://downloads.example/updates/";
		public const string AlternateOrigin = "https://downloads.example/updates/";
		public const string PublicKey = "0GFi3bYLHjwfY6I4VrR6V+xI2daaBgVE3YMOmsDRK6E=";
		public const long MinimumSequence = 1795945963;
		public const long InstalledLauncherSize = 509107352L;
		public const int PlatformEpoch = 3;
		public const string Channel = "main";
		public static readonly bool SmokeOnly;
	}

	internal static class LauncherDownloadTrust
	{
		public const string Url = "https://downloads.example/installer-assets/game-downloader-052/ae6fe4583a9e0ce308ce208c60125ef3a14c459f60f877e85502b45b23d7e337.zip";
		/// <summary>
		/// The same 64-character lowercase hex digest is the file name at the end of Url.
		/// </summary>
		public const string Hash = "ae6fe4583a9e0ce308ce208c60125ef3a14c459f60f877e85502b45b23d7e337";
		public const long Size = 277710301L;
	}
}
