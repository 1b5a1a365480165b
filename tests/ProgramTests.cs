/*
 * Runs the program's entry point on its own STA thread with a saved settings file that enables all
 * three alerts, then checks each alert happened before the dialog showed and that closing it stops
 * the sound.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace USBCheck2012.Tests
{
	public class ProgramTests : IDisposable
	{
		readonly Stubs stubs = new Stubs();

		public void Dispose()
		{
			File.Delete(SettingsTests.SettingFile);
			Settings.Instance = new Settings();
			stubs.Dispose();
		}

		[Fact]
		public void StartRaisesTheAlertsOfTheSettingsFileThenShowsTheDialog()
		{
			var listener = new NetworkTests.Listener();
			Settings.Instance = new Settings
			{
				V_beep = true, DeviceName = "Speakers(StubAudio)", Wsoundvolume = 50,
				V_hardware = true, Len = 2, Cyc = 1, Pitch = 9,
				V_network = true, V_network_url = listener.Url,
			};
			Settings.SaveToXmlFile();
			// Resetting Settings.Instance means the entry point's values come only from the file
			// it loads.
			Settings.Instance = new Settings();

			var main = new Thread(() => typeof(Dialog1).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "first", "second" } }));
			main.SetApartmentState(ApartmentState.STA);
			main.Start();
			Dialog1 dialog = null;
			// Polls up to 200 times at 50 ms, about ten seconds, for the dialog to open.
			for (int i = 0; i < 200 && dialog == null; i++)
			{
				Thread.Sleep(50);
				dialog = Application.OpenForms.OfType<Dialog1>().FirstOrDefault();
			}
			Assert.NotNull(dialog);
			// The dialog belongs to the other thread, so its text is read through Invoke.
			Assert.Equal("first second", (string)dialog.Invoke(new Func<string>(() => dialog.Text)));

			// Every alert was raised before the dialog showed.
			Assert.Contains("waveOutWrite device=0", Stubs.Read(stubs.WinmmLog));
			// Len 2 and Cyc 1 give 2 / 1 = 2 tones, and Pitch 9 picks 659 Hz from freq_pitch.
			Assert.Equal(2, Stubs.Read(stubs.InpoutLog).Split('\n').Count(l => l.StartsWith("inpout: speaker on at 659 Hz")));
			Assert.Equal(Dns.GetHostEntry(Dns.GetHostName()).AddressList.Length, listener.Requests.Count);
			listener.Stop();

			dialog.Invoke(new Action(dialog.Close));
			Assert.True(main.Join(10000));
			Assert.EndsWith("winmm: waveOutReset device=0\nwinmm: waveOutUnprepareHeader -> 0\nwinmm: waveOutClose device=0 volume=0x7FFF7FFF\n", Stubs.Read(stubs.WinmmLog));
		}
	}
}
