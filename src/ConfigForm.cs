namespace USBCheck2012
{
	class ConfigForm
	{
		/// <summary>
		/// The pitch frequencies in Hz that Settings.Pitch picks from (default 5, 440 Hz):
		/// two octaves of the C major scale from middle C.
		/// </summary>
		public static int[] freq_pitch = { 262, 294, 330, 349, 392, 440, 494, 523, 587, 659, 698, 784, 880, 988, 1047 };
	}
}
