using System;
using System.Text.RegularExpressions;
using Xunit;

namespace USBCheck2012.Tests
{
	public class SpeakerTests : IDisposable
	{
		readonly Stubs stubs = new Stubs();

		public void Dispose()
		{
			stubs.Dispose();
		}

		[Fact]
		public void BeepProgramsTheSpeakerAndRestoresPort61()
		{
			Assert.True(Dialog1.dllcheck());
			// The start's pick by pointer size.
			if (IntPtr.Size == 4)
				Dialog1.x86_Beep(1000, 300);
			else
				Dialog1.x64_Beep(1000, 300);

			// The stand-in's port 0x61 starts at 0x30; 1193180 / 1000 is 1193 only when the low byte comes first.
			Match m = Regex.Match(Stubs.Read(stubs.InpoutLog),
				@"^inpout: speaker on at 1000 Hz \(divisor 1193, port 0x61 = 0x33\)\ninpout: speaker off after (\d+) ms \(port 0x61 = 0x30\)\n$");
			Assert.True(m.Success, Stubs.Read(stubs.InpoutLog));
			Assert.InRange(int.Parse(m.Groups[1].Value), 190, 290);
		}
	}
}
