/*
 * Drives Program.Main's command-line modes and the download window's video and progress display,
 * checking return codes and the files or label text they produce. Main returns 0 for a handled
 * mode and 1 for bad or missing arguments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarlaVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaVio.Tests
{
	public class ProgramTests
	{
		static string Temp() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

		[Fact]
		public void RenderAssetsWritesBothWizardImages()
		{
			string dir = Temp();
			Assert.Equal(0, Program.Main(new[] { "--render-assets", dir }));
			// The using block releases each image so the PNG file is not left locked.
			using (var background = Image.FromFile(Path.Combine(dir, "wizard-background.png")))
				Assert.Equal(new Size(994, 720), background.Size);
			using (var side = Image.FromFile(Path.Combine(dir, "wizard-side.png")))
				Assert.Equal(new Size(328, 628), side.Size);
		}

		[Fact]
		public void PreviewWritesPngAndRefusesBadArguments()
		{
			string png = Temp() + ".png";
			Assert.Equal(0, Program.Main(new[] { "--preview", png, "arabic", "800", "550" }));
			using (var image = Image.FromFile(png)) Assert.True(image.Width >= 800 && image.Height >= 550);
			// A non-numeric width makes Main return 1.
			Assert.Equal(1, Program.Main(new[] { "--preview", Temp() + ".png", "arabic", "wide", "550" }));
			Assert.Equal(1, Program.Main(new[] { "--stage", "a", "b" }));
			Assert.Equal(1, Program.Main(new string[0]));
		}

		[Fact]
		public void TrailerPlaysAndStops()
		{
			string mode = Temp();
			Assert.Equal(0, Program.Main(new[] { "--media-test", mode }));
			Assert.Equal("playing", File.ReadAllText(mode));
			using (var window = new DownloadWindow("", "", "english", true))
			{
				// The first toggle starts the trailer and the second stops it, after which
				// VideoMode begins with unavailable.
				Assert.True(window.ToggleVideo());
				Assert.False(window.ToggleVideo());
				Assert.StartsWith("unavailable", window.VideoMode);
			}
			string[] before = Directory.GetFiles(Path.GetTempPath(), "MineVik-trailer-*");
			using (var video = new LostVideo())
			{
				Assert.True(video.Play());
				Assert.True(video.Play());
				video.Stop();
			}
			// Playing twice and then stopping must leave no extra trailer temp files behind.
			Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "MineVik-trailer-*"));
		}

		[Fact]
		public void DisplayShowsGigabytesAndPercent()
		{
			using (var window = new DownloadWindow("", "", "english", true))
			{
				Func<string> stats = () => window.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Single(l => l.Text.Contains(" GB")).Text;
				window.Display(new Status { Name = "pack/root.data", Done = 2410000000, Total = 7600000000 });
				// Sizes use 10^9 bytes per GB. 2.41 out of 7.60 is 31.7 percent but shows as 31%,
				// so the percentage is truncated.
				Assert.Equal("2.41 / 7.60 GB\n31%", stats());
				window.Display(new Status { Name = "pack/root.data", Done = 0, Total = 0 });
				// A zero total shows 0% instead of failing on the division.
				Assert.Equal("0.00 / 0.00 GB\n0%", stats());
			}
		}
	}
}
