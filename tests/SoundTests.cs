using System;
using System.IO;
using System.Linq;
using Xunit;

namespace USBCheck2012.Tests
{
	public class SoundTests : IDisposable
	{
		readonly Stubs stubs = new Stubs();

		public void Dispose()
		{
			Dialog1.Audio_Beep_Stop();
			stubs.Dispose();
		}

		/// <summary>The first device's name as the program matches it, with its spaces taken out.</summary>
		static string FirstDevice()
		{
			return new AudioBeep().GetDevices().First();
		}

		[Fact]
		public void ToneIsRecordedOnTheNamedDevice()
		{
			Settings.Instance = new Settings { Len = 6, Cyc = 3, Pitch = 5 };
			Dialog1.BeepBeep2(FirstDevice(), 50, 0);

			string log = Stubs.Read(stubs.WinmmLog);
			Assert.Contains("waveOutOpen device=0 name=\"Speakers (Stub Audio)\" format=1 channels=2 rate=44100 bits=16 align=4", log);
			Assert.Contains("waveOutSetVolume device=0 volume=0x7FFF7FFF", log);
			short[] left = Stubs.Samples(stubs.WinmmWav).Where((s, i) => i % 2 == 0).ToArray();
			Assert.Equal(44100 * 600 / 1000, left.Length);
			int cycle = 44100 * 300 / 1000;
			for (int i = 0; i < left.Length; i++)
			{
				double expected = i % cycle > cycle * 2 / 3 ? 0 : 32767 * Math.Sin(2 * Math.PI * ConfigForm.freq_pitch[5] * i / 44100);
				Assert.True(Math.Abs(left[i] - expected) <= 1, "sample " + i);
			}
		}

		[Fact]
		public void WavFileIsPlayedAsItIs()
		{
			short[] samples = Enumerable.Range(0, 2000).Select(i => (short)(i * 13 - 9000)).ToArray();
			string wav = Path.Combine(stubs.Folder, "alert.wav");
			using (var w = new BinaryWriter(File.Create(wav)))
			{
				// 22050 Hz, 16-bit mono.
				foreach (int word in new[] { 0x46464952, 36 + 4000, 0x45564157, 0x20746D66, 16, 0x10001, 22050, 44100, 0x100002, 0x61746164, 4000 })
					w.Write(word);
				foreach (short s in samples)
					w.Write(s);
			}
			Dialog1.BeepBeep2(FirstDevice(), 80, 1, wav);

			Assert.Contains("channels=1 rate=22050 bits=16 align=2", Stubs.Read(stubs.WinmmLog));
			Assert.Equal(samples, Stubs.Samples(stubs.WinmmWav));
		}

		[Fact]
		public void UnknownDeviceNamePlaysNothing()
		{
			Dialog1.BeepBeep2("Speakers (Stub Audio)", 50, 0);

			Assert.DoesNotContain("waveOutOpen", Stubs.Read(stubs.WinmmLog));
			Assert.False(File.Exists(stubs.WinmmWav));
		}

		[Fact]
		public void StopResetsAndClosesAndTheNextSoundPlays()
		{
			Settings.Instance = new Settings { Len = 3, Cyc = 3 };
			// Each round frees the header again if CloseFile keeps the freed pointer.
			for (int i = 0; i < 3; i++)
			{
				Dialog1.BeepBeep2(FirstDevice(), 50, 0);
				Dialog1.Audio_Beep_Stop();
			}

			string[] log = Stubs.Read(stubs.WinmmLog).Split('\n');
			Assert.Equal(3, log.Count(l => l.StartsWith("winmm: waveOutWrite")));
			Assert.Equal(3, log.Where((l, i) => l == "winmm: waveOutReset device=0" && log[i + 1] == "winmm: waveOutUnprepareHeader -> 0" && log[i + 2].StartsWith("winmm: waveOutClose")).Count());
		}

		[Fact]
		public void ASecondSoundWhileTheFirstPlaysGoesWholeToItsDeviceAndCloseFileEndsIt()
		{
			Settings.Instance = new Settings { Len = 30, Cyc = 3 };
			var ab = new AudioBeep();
			ab.PlaySoundBeep(1, 50);
			// The first device's reset hands its buffer back while the second sound is being opened.
			ab.PlaySoundBeep(0, 50);
			// And the second's, with the stream already closed.
			ab.CloseFile();

			string log = Stubs.Read(stubs.WinmmLog);
			Assert.Single(log.Split('\n'), l => l.StartsWith("winmm: waveOutWrite device=1"));
			Assert.Contains("winmm: waveOutWrite device=0 bytes=" + 44100 * 3 * 4 + "\n", log);
			Assert.EndsWith("winmm: waveOutReset device=0\nwinmm: waveOutUnprepareHeader -> 0\nwinmm: waveOutClose device=0 volume=0x7FFF7FFF\n", log);
		}

		[Fact]
		public void BeepBeepSoundsTwoThirdsOfItsDuration()
		{
			Dialog1.BeepBeep(500, 1000, 600);
			// Under Mono the player's ALSA device is closed, and the file written, by its finalizer.
			GC.Collect();
			GC.WaitForPendingFinalizers();

			// Mono's player drops what is left after its last whole ALSA period (under 0.1 s here).
			double seconds = Stubs.Samples(stubs.AlsaWav).Length / 2 / 44100.0;
			Assert.InRange(seconds, 0.3, 0.4);
		}
	}
}
