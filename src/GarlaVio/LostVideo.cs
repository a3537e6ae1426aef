/*
 * Plays an embedded trailer inside a WinForms panel through a native player library. Play copies
 * the resource to a temp file and passes that path and the panel's window handle to the native
 * start call. The returned handle is the only state that marks playback. Stop releases it, hides
 * the panel and deletes the file. Resizing the panel asks the native side to refit the video, and
 * disposing the panel stops playback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarlaVio
{
	public sealed class LostVideo : Panel
	{
		private string videoPath;
		private IntPtr player;

		[DllImport("LostVideo.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		private static extern IntPtr LostVideoStart(IntPtr window, string path, out int error);

		[DllImport("LostVideo.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int LostVideoState(IntPtr player);

		[DllImport("LostVideo.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LostVideoResize(IntPtr player);

		[DllImport("LostVideo.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LostVideoLoop(IntPtr player);

		[DllImport("LostVideo.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void LostVideoStop(IntPtr player);

		public string LastError = "";
		/// <summary>
		/// A non-zero native handle means a live player, and Stop resets it to zero.
		/// </summary>
		public bool Playing { get { return player != IntPtr.Zero; } }
		public string Mode
		{
			get
			{
				if (!Playing)
					return "unavailable " + LastError;
				// Native state codes 1 to 3 map to names, and any other code reads as loading.
				switch (LostVideoState(player))
				{
				case 1: return "stopped";
				case 2: return "playing";
				case 3: return "paused";
				default: return "loading";
				}
			}
		}
		public bool Play()
		{
			try
			{
				// A player that is still live is stopped first, and its temp file deleted.
				Stop();
				// The native player takes a file path, so the resource is copied to a unique temp
				// file, which Stop deletes. The file is made only once the resource is found.
				videoPath = Path.Combine(Path.GetTempPath(), "MineVik-trailer-" + Guid.NewGuid().ToString("N") + ".mp4");
				using (Stream source = LostTheme.Resource("trailer"))
				{
					if (source == null)
						return false;
					using (FileStream target = File.Create(videoPath))
						source.CopyTo(target);
				}
				Visible = true;
				int error;
				// Reading Handle creates the panel's window if it does not exist yet, so the
				// native player always receives a real window.
				player = LostVideoStart(Handle, videoPath, out error);
				if (player == IntPtr.Zero)
				{
					// The native error code is shown as eight hex digits: 5 becomes 0x00000005,
					// and -1 becomes 0xFFFFFFFF.
					LastError = "0x" + error.ToString("X8");
					Stop();
					return false;
				}
				Fit();
				return true;
			}
			catch (Exception error)
			{
				LastError = error.GetType().Name;
				Stop();
				return false;
			}
		}
		public void Loop()
		{
			if (Playing)
				LostVideoLoop(player);
		}
		private void Fit()
		{
			if (Playing)
				LostVideoResize(player);
		}
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Fit();
		}
		public void Stop()
		{
			if (Playing)
			{
				LostVideoStop(player);
				player = IntPtr.Zero;
			}
			Visible = false;
			// Deletion failures are swallowed, and videoPath is not cleared, so a later Stop tries
			// the delete again.
			try { if (videoPath != null && File.Exists(videoPath)) File.Delete(videoPath); }
			catch { }
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Stop();
			base.Dispose(disposing);
		}
	}
}
