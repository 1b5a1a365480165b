using System;
using System.IO;

namespace USBCheck2012.Tests
{
	/// <summary>
	/// Points the stand-ins in stubs/ at fresh files for one test: what winmm records and logs,
	/// what the port driver logs, and ALSA's file.
	/// </summary>
	class Stubs : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "usbcheck-tests-" + Guid.NewGuid().ToString("N"));
		public string WinmmWav { get { return Path.Combine(Folder, "winmm.wav"); } }
		public string WinmmLog { get { return Path.Combine(Folder, "winmm.log"); } }
		public string InpoutLog { get { return Path.Combine(Folder, "inpout.log"); } }
		public string AlsaWav { get { return Path.Combine(Folder, "alsa.wav"); } }

		public Stubs()
		{
			Directory.CreateDirectory(Folder);
			Environment.SetEnvironmentVariable("WINMM_STUB_WAV", WinmmWav);
			Environment.SetEnvironmentVariable("WINMM_STUB_LOG", WinmmLog);
			Environment.SetEnvironmentVariable("INPOUT_STUB_LOG", InpoutLog);
			Environment.SetEnvironmentVariable("ALSA_STUB_WAV", AlsaWav);
			Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/asound.conf")));
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		public static string Read(string path)
		{
			return File.Exists(path) ? File.ReadAllText(path) : "";
		}

		/// <summary>The 16-bit samples of a WAV file with a 44-byte header.</summary>
		public static short[] Samples(string wav)
		{
			byte[] bytes = File.ReadAllBytes(wav);
			var samples = new short[(bytes.Length - 44) / 2];
			Buffer.BlockCopy(bytes, 44, samples, 0, samples.Length * 2);
			return samples;
		}
	}
}
