/*
 * Shows a fixed-size alert dialog with two message labels and an OK button, and carries static
 * helpers that sound an alert in four ways: PC-speaker tones driven by port I/O through the inpout
 * native libraries, a sound played through the shared AudioBeep object, a sine tone built in
 * memory as WAV data, and an HTTP request per local address. The x86 and x64 helper sets differ
 * only in the library they bind to, and dllcheck tests, by process bitness, whether the matching
 * library loads. The port and in-memory tone helpers block the calling thread while they sound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Media;
using System.Net;
using System.Text.RegularExpressions;
using System.Timers;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;

namespace USBCheck2012
{
    public class Dialog1 : System.Windows.Forms.Form
    {
        private IContainer components;
        private Button button1;
        private Label label1;
        private Label label2;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// One AudioBeep instance is shared by every Dialog1 and by the static helpers, so
        /// BeepBeep2 and Audio_Beep_Stop act on the same object whichever caller uses them.
        /// </summary>
        private static AudioBeep AB = new AudioBeep();
        // inpOutx64.dllを使う場合は、DLLのエントリポイントを指定する
        [DllImport("inpoutx64.dll", EntryPoint = "IsInpOutDriverOpen")]
        private static extern uint IsInpOutDriverOpen_x64();

        [DllImport("inpoutx64.dll", EntryPoint = "Out32")]
        private static extern void Out32_x64(short PortAddress, short Data);

        [DllImport("inpoutx64.dll", EntryPoint = "Inp32")]
        private static extern char Inp32_x64(short PortAddress);
        // inpOutx32.dllを使う場合は、DLLのエントリポイントを指定する
        [DllImport("inpout32.dll", EntryPoint = "IsInpOutDriverOpen")]
        private static extern uint IsInpOutDriverOpen_x86();

        [DllImport("inpout32.dll", EntryPoint = "Out32")]
        private static extern void Out32_x86(short PortAddress, short Data);

        [DllImport("inpout32.dll", EntryPoint = "Inp32")]
        private static extern char Inp32_x86(short PortAddress);
        /*-----------**
		 * コンストラクタCY
		**-------------*/
		public Dialog1()
		{
		    InitializeComponent();
		}
		
		/// <summary>
		/// Both messages go into the labels and, joined by a space, into the title bar, replacing
		/// the designer texts.
		/// </summary>
		public Dialog1(string mes,string mes2)
        {
			InitializeComponent();
			label1.Text = mes;
			label2.Text = mes2;
            this.Text = mes + " " + mes2;
        }

        private void Dialog1_Load(object sender, EventArgs e)
        {
			timer1.Start();
		}

        /// <summary>
        /// The designer turns off the control box, so the title bar has no close button and this OK
        /// button is the visible way to dismiss the dialog.
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            Close();
        }

		public static void x64_Beep(int Frequency, int Duration)
         {
		 	try
         {
			uint ret = IsInpOutDriverOpen_x64();
		    // Native calls are bound when first invoked, so a missing inpoutx64.dll surfaces as
		    // DllNotFoundException from this call and the beep is silently skipped. A driver that
		    // is not open returns 0, which skips it too.
		    if (ret > 0) {
		            x64_Beep_Start(Frequency);
		            // Duration is split by integer division into two-thirds tone and one-third
		            // silence: 300 ms gives 200 ms on, then 100 ms off, so repeated calls form
		            // separate dots.
		            System.Threading.Thread.Sleep(Duration * 2 / 3);
		            x64_Beep_Stop();
		            System.Threading.Thread.Sleep(Duration / 3);
		    }
		}	catch ( System.DllNotFoundException ) {}
		}
		
		public static void x64_Beep_Start(int freq)
        {
			// The divisor is 1193180 divided by the requested frequency, e.g. 1000 gives 1193;
			// freq 0 throws DivideByZeroException, and below 19 the divisor exceeds 65535 and its
			// bits above the second byte are dropped.
			int data = 1193180 / freq;
			Out32_x64(0x43, 0xB6);
			Out32_x64(0x42, (short)(data & 0xFF));
			Out32_x64(0x42, (short)((data >> 8) & 0xFF));
			// Port 0x61 is read back and only its two lowest bits are set, so its other bits keep
			// their current values; x64_Beep_Stop clears the same two bits with 0xFC.
			int value = Inp32_x64(0x61);
			Out32_x64(0x61, (short)(value|3));
		}
		
		public static void x64_Beep_Stop()
        {
			int value = Inp32_x64(0x61);
			Out32_x64(0x61, (short)(value & 0xFC));
		}
		
		public static void x86_Beep(int Frequency, int Duration)
         {
		 	try
         {
			uint ret = IsInpOutDriverOpen_x86();
		    // Same sequence as x64_Beep but bound to inpout32.dll; a missing DLL or a closed
		    // driver again skips the tone without error.
		    if (ret > 0) {
		            x86_Beep_Start(Frequency);
		            System.Threading.Thread.Sleep(Duration * 2 / 3);
		            x86_Beep_Stop();
		            System.Threading.Thread.Sleep(Duration / 3);
		    }
		}	catch ( System.DllNotFoundException ) {}
		}
		
		public static void x86_Beep_Start(int freq)
        {
			int data = 1193180 / freq;
			Out32_x86(0x43, 0xB6);
			Out32_x86(0x42, (short)(data & 0xFF));
			Out32_x86(0x42, (short)((data >> 8) & 0xFF));
			int value = Inp32_x86(0x61);
			Out32_x86(0x61, (short)(value|3));
		}
		
		public static void x86_Beep_Stop()
        {
			int value = Inp32_x86(0x61);
			Out32_x86(0x61, (short)(value & 0xFC));
		}
		
		public static bool dllcheck()
        {
		   if (IntPtr.Size == 4) { // 32bit
                // Calling the driver check forces the native library to load; its return value is
                // ignored, so true means the DLL was found, not that the driver is open.
                try{ IsInpOutDriverOpen_x86(); } // 32bit
                catch ( DllNotFoundException ) { return false; }
		   } else { // 64bit
                try{ IsInpOutDriverOpen_x64(); } // 64bit
                catch ( DllNotFoundException ) { return false; }
		   }
		   return true;
		}
				
		public static void BeepBeep2(string devicename,int volume,int soundtype,string soundpath="")
		{
			AB.Stop();
			AB.CloseFile();
			
			// The device is found by exact, case-sensitive name and its index is what the play
			// calls take; an unknown name returns after AB.Stop and AB.CloseFile have already run.
			List<string> devs = AB.GetDevices();
			int dno = devs.IndexOf(devicename);
			if ( dno == -1 ) { return;}
			
			// Any soundtype other than 0 plays the file at soundpath, whose empty default is
			// passed on as is.
			if ( soundtype == 0) {
				AB.PlaySoundBeep(dno,volume);
			} else {
				AB.PlaySoundwithVolume(soundpath,dno,volume);
			}
		}

		public static void Audio_Beep_Stop()
		{
			AB.Stop();
			AB.CloseFile();
		}
		
		public static void BeepBeep(double Amplitude, double Frequency, double Duration)
		{
		    // Amplitude is on a 0 to 1000 scale: 1000 gives A = 32767, the Int16 maximum, and 500
		    // gives 16383; above 1000 the sine peaks exceed Int16 and Convert.ToInt16 throws
		    // OverflowException.
		    double A = (Amplitude * (System.Math.Pow(2, 15))) / 1000 - 1;
		    double DeltaFT = 2 * Math.PI * Frequency / 44100.0;

		    // Only two-thirds of Duration (in ms) is rendered, at 44.1 samples per ms: Duration
		    // 300 gives 200 ms and 441*200/10 = 8820 samples, 0.2 s at 44100 per second.
		    int Samples = (int)(441 * (Duration*2/3) / 10) ;
		    // Each sample is written twice as 16-bit values, so 8820 samples make 35280 data
		    // bytes.
		    int Bytes = Samples * 4;
		    // Eleven 4-byte values form the 44-byte header that the stream capacity reserves; only
		    // 36 + Bytes and Bytes depend on the tone length.
		    int[] hed = { 0X46464952, 36 + Bytes, 0X45564157, 0X20746D66, 16, 0X20001, 44100, 176400, 0X100004, 0X61746164, Bytes };
		    using (var mStrm = new System.IO.MemoryStream(44 + Bytes))
		    using (var wrtr = new System.IO.BinaryWriter(mStrm))
		    {
		        for (var i = 0; i < hed.Length; i++) { wrtr.Write(hed[i]); }
		        for (var T = 0; T < Samples; T++)
		        {
		            var wave = Convert.ToInt16(A * System.Math.Sin(DeltaFT * T));
		            wrtr.Write(wave);
		            wrtr.Write(wave);
		        }
		        wrtr.Flush();
		        // The writer leaves the position at the end, so the stream is rewound for the
		        // player to read from the header; PlaySync then blocks until the tone ends.
		        mStrm.Seek(0, System.IO.SeekOrigin.Begin);
		        using (var player = new System.Media.SoundPlayer(mStrm)) { player.PlaySync(); }
		    }
		}
		
		public static void NetworkBeep()
		{
			string name = System.Net.Dns.GetHostName();             // ローカルホスト名を取得
			System.Net.IPHostEntry e = System.Net.Dns.GetHostEntry( name );  // IPHostEntryオブジェクト
            // A host can have several matching addresses, and each one sends its own request.
            // With V_network_url set, every address sends it there; else addresses that match no
            // prefix send nothing.
            foreach (System.Net.IPAddress local in e.AddressList) {
                if (!String.IsNullOrEmpty(Settings.Instance.V_network_url)) {
                    new System.Net.WebClient().OpenRead(Settings.Instance.V_network_url + "?usb&ip=" + local.ToString() ).Close();
                } else if (Regex.IsMatch(local.ToString(), @"172\.29\.116\.")) {
                    System.Net.WebClient wcA = new System.Net.WebClient();
                    // The returned stream is closed unread, which frees its connection. The request
                    // itself is the notification, and network errors propagate as WebException.
                    wcA.OpenRead("http://172.29.116.152/~guest/wbuzzer.cgi?usb&ip=" + local.ToString() ).Close();
                } else if (Regex.IsMatch(local.ToString(), @"172\.29\.117\.")) {
                    System.Net.WebClient wcA = new System.Net.WebClient();
                    wcA.OpenRead("http://172.29.117.152/~guest/wbuzzer.cgi?usb&ip=" + local.ToString() ).Close();
                } else if (Regex.IsMatch(local.ToString(), @"172\.29\.118\.")) {
                    System.Net.WebClient wcA = new System.Net.WebClient();
                    wcA.OpenRead("http://172.29.118.152/~guest/wbuzzer.cgi?usb&ip=" + local.ToString() ).Close();
                }
            }
		}

        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
        }
		
		/// <summary>
		/// 使用しているリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// デザイナサポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
		            this.components = new System.ComponentModel.Container();
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			// button1
			//
			this.button1.Location = new System.Drawing.Point(230, 167);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click_1);
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("MS UI Gothic", 16F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.label1.Location = new System.Drawing.Point(142, 28);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(250, 22);
			this.label1.TabIndex = 1;
			this.label1.Text = "USBメモリが残っています。";
			//
			// label2
			//
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("MS UI Gothic", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.label2.Location = new System.Drawing.Point(31, 88);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(472, 19);
			this.label2.TabIndex = 2;
			this.label2.Text = "USBメモリをPCから抜き再度LogOff処理を行ってください。";
			//
			// timer1
			//
			this.timer1.Enabled = true;
			this.timer1.Interval = 200;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			//
			// Dialog1
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(535, 224);
			this.ControlBox = false;
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Dialog1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WBuzzer Alert";
			this.Load += new System.EventHandler(this.Dialog1_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
    }
}
