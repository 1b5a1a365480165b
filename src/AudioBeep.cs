using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace USBCheck2012
{
	/// <summary>
	/// first call the waveOutOpen function to open the waveform-audio output device for playback
	/// CallBackfunction is defined by application in order to process messages sent by waveform-audio output device
	/// that such as device is opened, buffer is done, or device is closed
	/// for this example I specify the callback function to pocess the WOM_DONE message from
	/// waveform-audio output device
	/// </summary>
	class AudioBeep
	{
		//private var handles
		IntPtr WaveOutHandle;//打开设备时返回的句柄
		IntPtr WaveHandlePtr;//缓存数据头
		WAVEFORMATEX WaveFormatEx;//所使用的音频格式
		FileStream fs;
		MemoryStream ms;
		BinaryReader br;
		BinaryWriter bw;
		/// <summary>
		/// The delegate passed to waveOutOpen must stay referenced here for as long as the device
		/// is open, because native code calls it after the call returns.
		/// </summary>
		WaveOutProc m_BufferProc;//保持回调委托的引用，避免被回收
		int BufferSize;//缓存大小；
		int stopflag;//停止标志
		byte[] WaveDataBuffer;
		#region const
		const uint CALLBACK_FUNCTION = 0x00030000;//指示函数说明为一个回调函数的常数
		const uint WAVE_MAPPER = 0xFFFFFFFF;//波形映射器
		#endregion
		
		#region imports

		//Mixer system's device;
		[DllImport("winmm.dll", SetLastError = true)]
		public static extern int waveOutGetNumDevs();//获取波形输出设备的数目
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int waveOutGetDevCaps(int uDeviceID, ref WaveOutCaps pwoc, int cbwoc);

		//open audio device;
		//if waveOutOpen is successful,the waveform-audio device remains open until an explicit call to the waveOutClose function
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutOpen(ref IntPtr hWaveOut, uint uDeviceID, ref WAVEFORMATEX lpFormat, WaveOutProc dwCallback, IntPtr dwInstance, uint dwFlags);

		//close audio device;
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutClose(IntPtr hwo);

		//reset playback position to 0
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutReset(IntPtr hwo);

		// pause playing audio
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutPause(IntPtr hwo);

		//write audio data to device
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutWrite(IntPtr hwo, IntPtr pwh, uint cbwh);

		//prepare a header for playback
		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

		//sets the volume level of the specifies waveform-audio output device
		//low 16-bits contains the left-channel volume setting;high 16-bits contains right-channel volume setting

		[DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern MMRESULT waveOutSetVolume(IntPtr hWaveOut, int dwVolume);

		// cleanup the space allocated for the headers

		[DllImport("winmm.dll")]
		public static extern MMRESULT waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint cbwh);
		#endregion

		/// <summary>
		/// Starts equal to WAVE_MAPPER so the system picks the device until DeviceChange is called.
		/// </summary>
		uint deviceIndex = WAVE_MAPPER;

		#region 构造函数析构函数
		public AudioBeep()
		{

			WaveOutHandle = IntPtr.Zero;//打开音频设备的句柄

		}
		#endregion

		//查找可用的输出设备
		public List<string> GetDevices()
		{
			WaveOutCaps wic = new WaveOutCaps();
			List<string> devices = new List<string>();
			for (int i = 0; i < DeviceCount(); i++)
			{
				waveOutGetDevCaps(i, ref wic, Marshal.SizeOf(typeof(WaveOutCaps)));
				// Spaces are stripped from the names, and the list position equals the device ID
				// that DeviceChange expects.
				devices.Add(wic.szPname.Replace(" ",""));
			}
			return devices;
		}

		//选择设备
		public void DeviceChange(int index)
		{
			// An index of -1 casts to 0xFFFFFFFF, the same value as WAVE_MAPPER.
			deviceIndex = (uint)index;
		}
		
		//调节音量
		public void VolumeChange(int volume)
		{
			double nV = (double)volume / 100;
			// Volume is 0-100, mapped onto 0-0xFFFF, e.g. 50 gives (int)(65535 * 0.5) = 32767. A
			// value above 100 no longer fits in 16 bits and spills into the other channel.
			int LeftVolume = (int)(0xFFFF * nV);
			int RightVolume = (int)(0xFFFF * nV);
			// Right channel goes in the high 16 bits and left in the low 16 bits.
			int NewVolume = ((RightVolume) << 16) + LeftVolume;
			// This only has an effect on an open handle, so it is called after OpenDevice.
			waveOutSetVolume(WaveOutHandle, NewVolume);
		}

		//播放一个声音文件
		public void PlaySound(string filePath,int index)
		{
			DeviceChange(index);
			FstoMs(filePath);
			this.OpenDevice();
			this.Play();
		}

		//带音量播放声音文件
		public void PlaySoundwithVolume(string filePath, int index, int volume)
		{
			DeviceChange(index);
			FstoMs(filePath);
			this.OpenDevice();
			VolumeChange(volume);
			this.Play();
		}

		//播放内置音频
		public void PlaySoundBeep(int index,int volume)
		{
			DeviceChange(index);
			this.Beepbeep(volume);
		}

		// 使用声卡发声(采样频率44.1KHz, 双声道)
		public void Beepbeep(int volume)
		{
			//时间单位10ms   长度cyc周期时间
			CreateSignSignal2(1000, ConfigForm.freq_pitch[Settings.Instance.Pitch],Settings.Instance.Cyc * 100,Settings.Instance.Len * 100);//产生数据 
			// This reads the stream that was just generated, so it must come after
			// CreateSignSignal2.
			OpenDevice(); //初始化(用ms内的数据)
			VolumeChange(volume); //音量大小0-100
			Play();
		}
		// 产生波形数据（Amplitude:幅度[0-1000], Frequency:频率单位:Hz）
		//Amplitude为信号的振幅常数，Frequency为信号的频率值。 	
		public void CreateSignSignal2(double Amplitude, double Frequency, double Duration, double Length)
		{
			// Amplitude 1000 gives 1000 * 32768 / 1000 - 1 = 32767, the largest short, so
			// Convert.ToInt16 never overflows within the 0-1000 range.
			double peak = Amplitude * Math.Pow(2, 15) / 1000 - 1;
			// This is the phase step per sample at 44100 samples per second.
			double phaseStep = 2 * Math.PI * Frequency / 44100;
			// There are 44.1 frames per ms, so a Length of 100 ms gives 4410 frames.
			int frames = (int)(441 * Length / 10);
			int cycleFrames = (int)(441 * Duration / 10);
			int toneFrames = (int)(441 * (Duration*2/3) / 10);
			// Each frame is two 16-bit samples, which makes 4 bytes.
			int dataBytes = frames * 4;
			int[] header = new int[11];
			header[0] = 1179011410;
			header[1] = 36 + dataBytes;
			header[2] = 1163280727;
			header[3] = 544501094;
			header[4] = 16;
			header[5] = 131073;
			header[6] = 44100;
			header[7] = 176400;
			header[8] = 1048580;
			header[9] = 1635017060;
			header[10] = dataBytes;
			// The header is 11 ints, or 44 bytes, followed by the sample data.
			ms = new MemoryStream(44 + dataBytes);
			bw = new BinaryWriter(ms);
			for (int i = 0; i < header.Length; i++)
			{
				bw.Write(header[i]);
			}
			for (int j = 0; j < frames; j++)
			{
				short value = Convert.ToInt16(peak * Math.Sin(phaseStep * j));
				// Each cycle of cycleFrames frames sounds for its first two thirds and is silent for
				// the rest. For example, Duration 300 gives cycleFrames = 13230 and toneFrames = 8820.
				if(j%cycleFrames > toneFrames){value = 0;}
				bw.Write(value);
				// The same sample is written twice, once for the left channel and once for the
				// right.
				bw.Write(value);
			}
			bw.Flush();
			// The stream is rewound so that OpenDevice parses it from the first byte.
			ms.Seek(0L, SeekOrigin.Begin);
		}
		public void CreateSignSignal(double Amplitude, double Frequency, double Duration)
		{
			double peak = Amplitude * Math.Pow(2, 15) / 1000 - 1;
			double phaseStep = 2 * Math.PI * Frequency / 44100;
			// Only the tone part is generated, two thirds of Duration with no silent gap.
			int frames = (int)(441 * (Duration*2/3) / 10);
			int dataBytes = frames * 4;
			int[] header = new int[11];
			header[0] = 1179011410;
			header[1] = 36 + dataBytes;
			header[2] = 1163280727;
			header[3] = 544501094;
			header[4] = 16;
			header[5] = 131073;
			header[6] = 44100;
			header[7] = 176400;
			header[8] = 1048580;
			header[9] = 1635017060;
			header[10] = dataBytes;
			ms = new MemoryStream(44 + dataBytes);
			bw = new BinaryWriter(ms);
			for (int i = 0; i < header.Length; i++)
			{
				bw.Write(header[i]);
			}
			for (int j = 0; j < frames; j++)
			{
				short value = Convert.ToInt16(peak * Math.Sin(phaseStep * j));
				bw.Write(value);
				bw.Write(value);
			}
			bw.Flush();
			ms.Seek(0L, SeekOrigin.Begin);
		}

		//init device
		//调用 waveOutGetNumDevs以检索一个系统的波形音频设备数，
		//Returns a uint the return value is the number of waveform-audio output devices present.If no devices are present the return value is zero
		public int DeviceCount()
		{
			return waveOutGetNumDevs();
		}

		/// <summary>
		/// wave data complete -》sent wave data to audio device;
		/// playing is used MemoryStream,this functions is write wave data to
		/// MemoryStream.
		/// </summary>
		/// <param name="FileName">wave file</param>

		#region 文件流转内存流
		public void FstoMs(string FileName)
		{
			fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			ms = new MemoryStream();
			Int32 BlockSize = 4096;
			byte[] buffer = new byte[BlockSize];
			Int32 bytesRead;
			while ((bytesRead = fs.Read(buffer, 0, BlockSize)) > 0)
			{
				ms.Write(buffer, 0, bytesRead);
			}
			ms.Flush();
			// The stream is rewound so that OpenDevice parses from the start; the file is then
			// closed and only the memory copy is used.
			ms.Seek(0, SeekOrigin.Begin);
			fs.Close();
		}
		#endregion

		/// <summary>
		/// 初始化设备
        /// initialize WaveOut device(using raw data of wavedata)
		/// </summary>
		public void OpenDevice()
		{
			br = new BinaryReader(ms, Encoding.ASCII);

            //Expecting RIFF header ==> is There 'R' 'I' 'F' 'F' four char?
			char[] cSign;//标志
			cSign = br.ReadChars(4);
			if (cSign.ToString() == "RIFF")
			{ ;}

            //wav文件大小 -》to skip 4bytes value (riff_size) is for total size of wav file in chunk format (can be ignored)
            br.ReadBytes(4);

            //are there "WAVE" 4chars?	
			cSign = br.ReadChars(4);
			if (cSign.ToString() == "WAVE")
			{;}

            //check the "fmt" pattern	
			cSign = br.ReadChars(4);
			if (cSign.ToString() == "fmt ")
			{;}

            //read the actual wave(waveformatex specifies wave format) audio format and basic information
			br.ReadInt32();

            // These reads move the reader forward, so the sample data starts wherever the format
            // and chunk reads leave it.
            byte[] ba = br.ReadBytes(Marshal.SizeOf(typeof(WAVEFORMATEX)) - sizeof(ushort) * 2);
			GCHandle gch = GCHandle.Alloc(ba, GCHandleType.Pinned);

            // CLR类型 WAVEFORMATEX to structural
			WaveFormatEx = (WAVEFORMATEX)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(WAVEFORMATEX));
			gch.Free();
			// cbSize is overwritten after the format bytes have been copied in.
			WaveFormatEx.cbSize = (ushort)Marshal.SizeOf(typeof(WAVEFORMATEX));

			cSign = br.ReadChars(4);

            //check there is 'fact' chunk in 44 byte standard wav file
			if (new string(cSign) == "fact")
			{
				// Its size, its data, then the id of the chunk after it.
				br.ReadBytes(br.ReadInt32());
				cSign = br.ReadChars(4);
			}

			// The data chunk's size is read past, so that only its samples are played.
			if (new string(cSign) == "data")
			{ br.ReadInt32();}

			// Sized to hold 256 seconds of audio, e.g. 44100 * (4 * 256) = 45,158,400 bytes for
			// 16-bit stereo, so a single ReadBytes usually takes the whole rest of the stream and
			// one header plays it all.
			BufferSize = (int)WaveFormatEx.nSamplesPerSec * (WaveFormatEx.nBlockAlign * 256);

            OpenWaveOutHandle();//open wave device and set up CALLBACK_FUNCTION calls

            // This needs both the handle from OpenWaveOutHandle and the reader position after the
            // header, so it must run last.
            WaveHandlePtr = PrepareHeader();


		}

		/// <summary>
		/// if wave output device is opened return handle of wave out;if failed,It returns NULL.
		/// </summary>
		public void OpenWaveOutHandle()
		{
            //make sure close current wave device
			if (WaveOutHandle != IntPtr.Zero)
			{
				// Any previous handle is reset and closed before reopening, so only one device
				// handle is held at a time. The stop flag keeps the Done callbacks of the reset
				// from queuing the new stream on it.
				stopflag = 1;
				MMRESULT res = waveOutReset(WaveOutHandle);
				res = waveOutUnprepareHeader(WaveOutHandle, WaveHandlePtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
				res = waveOutClose(WaveOutHandle);
				this.WaveOutHandle = IntPtr.Zero;
			}
			// The stop flag of a closed device stays set until a new one opens.
			stopflag = 0;

            // 发送波形数据回调设备 -> WAVE DATA SEND BACK
			m_BufferProc = new WaveOutProc(WaveOutProcCallback);

			// The handle is returned by ref into the field that Play, VolumeChange and Stop use.
			waveOutOpen(ref WaveOutHandle, deviceIndex, ref WaveFormatEx, m_BufferProc, IntPtr.Zero, CALLBACK_FUNCTION);
		}

		/// <summary>
		/// 播放
		/// </summary>
		public void Play()
		{
			// This queues the header that PrepareHeader built, so OpenDevice must run first.
			waveOutWrite(WaveOutHandle, WaveHandlePtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
		}

		/// <summary>
		/// 停止
		/// </summary>
		public void Stop()
		{
			if (WaveOutHandle != IntPtr.Zero)
			{
				// The flag is set before reset so that the Done callbacks raised by waveOutReset
				// do not queue more data; it stays set, as they may come after the close.
				stopflag = 1;//stop flag!
				MMRESULT mr = waveOutPause(WaveOutHandle);
                mr = waveOutReset(WaveOutHandle);
                mr = waveOutUnprepareHeader(WaveOutHandle, WaveHandlePtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
                mr = waveOutClose(WaveOutHandle);
				WaveOutHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// 关闭设备和文件流内存流
		/// </summary>
		public void CloseFile()
		{
			if (br != null)
				br.Close();
			if (fs != null)
				fs.Close();
			if (ms != null)
				ms.Close();
			if(bw!=null)
				bw.Close();

			if (WaveOutHandle != IntPtr.Zero)
			{
				stopflag = 1;
				waveOutReset(WaveOutHandle);
				waveOutUnprepareHeader(WaveOutHandle, WaveHandlePtr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
				waveOutClose(WaveOutHandle);
			}

			// The wave data and the header are freed once, after the device is done with them.
			if (WaveHandlePtr != IntPtr.Zero)
				Marshal.FreeCoTaskMem(((WAVEHDR)Marshal.PtrToStructure(WaveHandlePtr, typeof(WAVEHDR))).lpData);
			Marshal.FreeHGlobal(WaveHandlePtr);
			WaveHandlePtr = IntPtr.Zero;
		}

		/// <summary>
		/// 初始化缓存数据头
		/// </summary>
        public IntPtr PrepareHeader()
		{
			WAVEHDR wh = new WAVEHDR();
			IntPtr res = new IntPtr();
			// The wave data and the header of an earlier sound, whose device is closed by now,
			// are freed before new ones take their place.
			if (WaveHandlePtr != IntPtr.Zero)
			{
				Marshal.FreeCoTaskMem(((WAVEHDR)Marshal.PtrToStructure(WaveHandlePtr, typeof(WAVEHDR))).lpData);
				Marshal.FreeHGlobal(WaveHandlePtr);
				WaveHandlePtr = IntPtr.Zero;
			}
			// The header lives in unmanaged memory because the driver keeps its pointer after this
			// returns.
			res = Marshal.AllocHGlobal(Marshal.SizeOf(wh));
           //把文件数据读到wavedatabuffer中
			WaveDataBuffer = br.ReadBytes(BufferSize);

            //由COM任务内存管理器分配内存
			IntPtr _WaveMemObj = Marshal.AllocCoTaskMem(WaveDataBuffer.Length);

            //Marshal.Copy函数把波形数据复制到分配的内存
			Marshal.Copy(WaveDataBuffer, 0, _WaveMemObj, WaveDataBuffer.Length);

            //WAVEHDR对象
			wh.lpData = _WaveMemObj;
			wh.dwBufferLength = (uint)WaveDataBuffer.Length;
			wh.dwFlags = 0;

            //把WAVEHDR对象写入分配的内存
			Marshal.StructureToPtr(wh, res, true);
            //prepare header for playback
			waveOutPrepareHeader(WaveOutHandle, res, Marshal.SizeOf(typeof(WAVEHDR)));

			return res;
		}
		


		public delegate void WaveOutProc(IntPtr hdrvr, WaveOutMessage uMsg, int dwUser, IntPtr wavhdr, int dwParam2);
		/*when you need play a long audio file
		this method will send data stream to audio device when device complete a block data
		*/
		/// <param name="hdrvr">device handle</param>
		/// <param name="uMsg">WOM_DONE or WOM_CLOSE or WOM_OPEN;</param>
		/// <param name="wavhdr">声波缓冲数据头</param>
		public void WaveOutProcCallback(IntPtr hdrvr, WaveOutMessage uMsg, int dwUser, IntPtr wavhdr, int dwParam2)
		{
			switch (uMsg)
			{
				case WaveOutMessage.Open:
					break;
				case WaveOutMessage.Done:
					//when user push stop button stop flag is set to 1->
					//if user not set the stop flag the device continue to play the remains data(or replay else user close the device)
					if (stopflag == 1)//stop flag 1 waveOutWrite end
						return;
					// Each Done message continues from the reader's current position. Once the
					// stream is exhausted, nothing is requeued and playback ends.
					WaveDataBuffer = br.ReadBytes(BufferSize);//read buffer a block
					if (0 < WaveDataBuffer.Length)
					{
						WAVEHDR wh = new WAVEHDR();//管理波形音频缓冲区数据头
						wh = (WAVEHDR)Marshal.PtrToStructure(wavhdr, typeof(WAVEHDR));
						// A shorter final block gets a buffer of exactly its size, so that
						// dwBufferLength matches the data being played.
						if (WaveDataBuffer.Length < BufferSize)
						{
							Marshal.FreeCoTaskMem(wh.lpData);//release wave data
							wh.lpData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(byte)) * WaveDataBuffer.Length);//memory allocation
							wh.dwBufferLength = (uint)WaveDataBuffer.Length;
						}
						Marshal.Copy(WaveDataBuffer, 0, wh.lpData, WaveDataBuffer.Length);
						// The changed header is written back into the same unmanaged block before
						// it is queued again.
						Marshal.StructureToPtr(wh, wavhdr, true);
						waveOutWrite(this.WaveOutHandle, wavhdr, (uint)Marshal.SizeOf(typeof(WAVEHDR)));
					}
					else
					{
						Console.WriteLine("here");//for OSD debug!
					}
					break;
				case WaveOutMessage.Close:
					Console.WriteLine("here");//for OSD debug!
					break;
				default:
					break;
			}
		}
	}
}
