/*
 * Holds the application's alert settings in one shared instance, created with defaults on first
 * access, and stores or restores it in one of three places: an XML file or a binary file, both at
 * the same path in the application's base directory, or a binary value under the current user's
 * registry key. Each load replaces Instance only after deserialization succeeds, so a failed load
 * leaves the previous settings in place. Binary loads go through SettingsBinder, which accepts
 * only the Settings type.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;
using System.Windows.Forms;

namespace USBCheck2012
{
	[Serializable]
	public class Settings
    {
        string _configversion;
        // ダイアログ表示設定
        bool v_dialog;
        // アラート表示設定 
        bool v_alert;
        // アラート音設定 
        bool v_beep;
        // ハードウェアアラート機能
        bool v_hardware;
        // ネットワークアラート機能
        bool v_network;
        object network_protocol;
        string network_url;
        // 設定時間
        int endTimerSec;
        int len, cyc, pitch;  // ドット音の長さ、隙間、周波数
        string devicename;  // サウンドデバイス名
        int wsoundvolume; // WAVEファイルのサウンド音量
        int wsoundtype;   // 0:ビープ音, 1:WAVサウンド
        string wsoundpath;
        //--------------------------------------
        public string ConfigVersion { get { return _configversion; } set { _configversion = value; } }
        public bool V_dialog { get { return v_dialog; } set { v_dialog = value; } }
        public bool V_alert { get { return v_alert; } set { v_alert = value; } }
        public bool V_beep { get { return v_beep; } set { v_beep = value; } }
        public bool V_hardware { get { return v_hardware; } set { v_hardware = value; } }
        public bool V_network { get { return v_network; } set { v_network = value; } }
        public object V_network_protocol { get { return network_protocol; } set { network_protocol = value; } }
        public string V_network_url { get { return network_url; } set { network_url = value; } }
        public int EndTimerSec { get { return endTimerSec; } set { endTimerSec = value; } }
        public int Len { get { return len; } set { len = value; } }
        public int Cyc { get { return cyc; } set { cyc = value; } }
        public int Pitch { get { return pitch; } set { pitch = value; } }
        public string DeviceName { get { return devicename; } set { devicename = value; } }
        public int Wsoundvolume { get { return wsoundvolume; } set { wsoundvolume = value; } }
        public int Wsoundtype { get { return wsoundtype; } set { wsoundtype = value; } }
        public string Wsoundpath { get { return wsoundpath; } set { wsoundpath = value; } }
        //----------------------------------------------------------------------
        public Settings()
        {
            // XmlSerializer runs this constructor before applying the file's elements, so any
            // element missing from a file keeps the value set here, ConfigVersion included;
            // BinaryFormatter does not run it.
            _configversion = NowConfigVersion();
            v_dialog = false;
            v_alert = false;
            v_beep = false;
            v_hardware = false;
            v_network = false;
            network_protocol = null;
            network_url = "";
            endTimerSec = 90;
            len = 10;
            cyc = 10;
            pitch =  5;
            devicename = "";
            wsoundvolume = 80;
            wsoundtype = 0;
            wsoundpath = "";
        }
        [NonSerialized]
        private static Settings _instance = null;
		
		[XmlIgnore]
		public static Settings Instance
		{
			get
			{
				// The first read creates a default Settings, so the getter never returns null,
				// though it holds defaults until a load assigns the stored one.
				if ( _instance == null )
					_instance = new Settings();
				return _instance;	
			}
			set { _instance = value; }
		}
        //----------------------------------------------------------------------
        public static string NowConfigVersion()
        {
            return "1.4";
        }
		//上記で作成した設定値保存ファイルのバージョンアップする
		public static void ConfigVersionChange()
		{
        // Only the in-memory instance is stamped with the current version; it reaches storage on
        // the next save.
        Instance.ConfigVersion = NowConfigVersion();
		}
		
        public static void LoadFromXmlFile()
        {
            string settingFile = GetSettingPath();

            // A missing file throws FileNotFoundException here; isSettingFile tests the same path.
            // Reading and writing both use UTF-8 without a byte-order mark.
            StreamReader sr = new StreamReader(
                settingFile,
                new UTF8Encoding(false));
                XmlSerializer xs = new XmlSerializer(typeof(Settings));
            Settings loadContainer;
            // The file is closed whether or not it deserializes.
            try { loadContainer = (Settings)xs.Deserialize(sr); }
            finally { sr.Close(); }

            Instance = loadContainer;
        }
        public static void SaveToXmlFile()
        {
            string settingFile = GetSettingPath();

            StreamWriter sw = new StreamWriter(
                settingFile,
                false,
                new UTF8Encoding(false));
                XmlSerializer xs = new XmlSerializer(typeof(Settings));
                // XmlSerializer writes each public read-write instance property; the static
                // Instance is left out.
                xs.Serialize(sw, Instance);
            sw.Close();
        }

        public static void LoadFromBinaryFile()
        {
            string settingFile = GetSettingPath();

            FileStream fs = new FileStream(
                settingFile,
                FileMode.Open,
                FileAccess.Read);
            BinaryFormatter sf = new BinaryFormatter();
            // The binder matters only when reading, limiting the stream to the Settings type; the
            // save methods set none.
            sf.Binder = new SettingsBinder();
            Settings loadContainer;
            try { loadContainer = (Settings)sf.Deserialize(fs); }
            finally { fs.Close(); }

            Instance = loadContainer;

        }
        public static void SaveToBinaryFile()
        {
            string settingFile = GetSettingPath();

            // FileMode.Create truncates an existing file, including an XML file saved to this same
            // path.
            FileStream fs = new FileStream(
                settingFile,
                FileMode.Create,
                FileAccess.Write);
            BinaryFormatter sf = new BinaryFormatter();
            sf.Serialize(fs, Instance);
            fs.Close();
        }
        public static void LoadFromRegistry()
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new SettingsBinder();

            //レジストリに保存されているバイナリデータを読み込む
            //バイナリデータは、Key.GetValueの戻り値をbyte[]にキャストして得る
            RegistryKey rk = GetSettingRegistry();
            // The empty name reads the key's default value; if nothing was saved it is null and
            // the MemoryStream constructor throws ArgumentNullException.
            byte[] bs = (byte[])rk.GetValue("");

            //レジストリのキーを閉じる
            rk.Close();

            //BinaryFormatterでデシリアライズ
            System.IO.MemoryStream ms =
                new System.IO.MemoryStream(bs, false);
            Instance = (Settings)bf.Deserialize(ms);
            ms.Close();

        }
        public static void SaveToRegistry()
        {
            //リストを、BinaryFormatterを使用してシリアル化し、MemoryStreamに格納する
            System.IO.MemoryStream msData = new System.IO.MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(msData, Instance);

            //シリアル化して得たバイナリ配列を、レジストリに保存
            RegistryKey rk = GetSettingRegistry();
            // A byte[] is stored as a binary value under the key's default name, which
            // LoadFromRegistry reads back.
            rk.SetValue("", msData.ToArray());

            //開いたものを閉じておく
            msData.Close();
            rk.Close();
        }
        public static bool isSettingFile( ) {
            return System.IO.File.Exists(GetSettingPath());
        }

        private static string GetSettingPath()
        {
            // The path rests on the running application's base directory, not the working
            // directory, so every launch finds the same file.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\WBuzzer.config.xml";

            return path;
        }
        private static RegistryKey GetSettingRegistry()
        {
            // CreateSubKey opens the key or creates it when absent, so a load creates it too; the
            // path comes from the assembly's company and product names.
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                "Software\\" +
                Application.CompanyName + "\\" +
                Application.ProductName);
            return rk;
        }   

        // デシリアライズ時に許可する型を設定クラスのみに制限する
        private sealed class SettingsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the type name is compared and assemblyName is ignored, so a stream naming
                // Settings under any assembly name still binds; any other type throws and aborts
                // the load.
                if (typeName == typeof(Settings).FullName)
                    return typeof(Settings);
                throw new SerializationException("許可されていない型です: " + typeName);
            }
        }
	}
}
