using System;
using System.Runtime.InteropServices;

namespace USBCheck2012
{
	/// <summary>
	/// winmm's result codes; 0 is no error.
	/// </summary>
	public enum MMRESULT : uint
	{
		MMSYSERR_NOERROR = 0,
		MMSYSERR_BADDEVICEID = 2,
	}

	/// <summary>
	/// The messages that the wave-out device sends to AudioBeep.WaveOutProc (WOM_OPEN, WOM_CLOSE, WOM_DONE).
	/// </summary>
	public enum WaveOutMessage
	{
		Open = 0x3BB,
		Close = 0x3BC,
		Done = 0x3BD,
	}

	/// <summary>
	/// winmm's wave format. With the default packing it is 20 bytes, so OpenDevice reads the
	/// 16 bytes of a "fmt " chunk into it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct WAVEFORMATEX
	{
		public ushort wFormatTag;
		public ushort nChannels;
		public uint nSamplesPerSec;
		public uint nAvgBytesPerSec;
		public ushort nBlockAlign;
		public ushort wBitsPerSample;
		public ushort cbSize;
	}

	/// <summary>
	/// winmm's buffer header; the driver reads it from unmanaged memory, so it is whole.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct WAVEHDR
	{
		public IntPtr lpData;
		public uint dwBufferLength;
		public uint dwBytesRecorded;
		public IntPtr dwUser;
		public uint dwFlags;
		public uint dwLoops;
		public IntPtr lpNext;
		public IntPtr reserved;
	}

	/// <summary>
	/// winmm's device capabilities, filled by waveOutGetDevCaps.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct WaveOutCaps
	{
		public ushort wMid;
		public ushort wPid;
		public uint vDriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string szPname;
		public uint dwFormats;
		public ushort wChannels;
		public ushort wReserved1;
		public uint dwSupport;
	}
}
