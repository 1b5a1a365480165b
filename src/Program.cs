using System;
using System.Windows.Forms;

namespace USBCheck2012
{
	static class Program
	{
		/// <summary>
		/// Loads the settings file beside the program, raises the alerts it enables, then shows the
		/// alert dialog, with the two messages given or the default ones.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			if (Settings.isSettingFile())
				Settings.LoadFromXmlFile();
			Settings s = Settings.Instance;
			if (s.V_beep)
				Dialog1.BeepBeep2(s.DeviceName, s.Wsoundvolume, s.Wsoundtype, s.Wsoundpath);
			if (s.V_hardware && Dialog1.dllcheck())
			{
				// The pattern of the sound-card tone: Len*100 ms of Cyc*100 ms cycles.
				for (int i = 0; i < s.Len / s.Cyc; i++)
				{
					if (IntPtr.Size == 4)
						Dialog1.x86_Beep(ConfigForm.freq_pitch[s.Pitch], s.Cyc * 100);
					else
						Dialog1.x64_Beep(ConfigForm.freq_pitch[s.Pitch], s.Cyc * 100);
				}
			}
			if (s.V_network)
				Dialog1.NetworkBeep();
			Application.Run(args.Length == 2 ? new Dialog1(args[0], args[1]) : new Dialog1());
			Dialog1.Audio_Beep_Stop();
		}
	}
}
