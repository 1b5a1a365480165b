/*
 * Checks Settings' three stores: the XML file beside the program, a binary file at the same path,
 * and the registry, each saving Settings.Instance and loading it back. The file is deleted before
 * and after each test and default settings are restored, so no test sees another's file or values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace USBCheck2012.Tests
{
	public class SettingsTests : IDisposable
	{
		// Where Settings keeps its file: beside the program, under Mono with MONO_IOMAP=all.
		internal static readonly string SettingFile = AppDomain.CurrentDomain.BaseDirectory + "\\WBuzzer.config.xml";

		public SettingsTests()
		{
			File.Delete(SettingFile);
		}

		public void Dispose()
		{
			File.Delete(SettingFile);
			Settings.Instance = new Settings();
		}

		[Fact]
		public void XmlFileSavesAndLoadsBack()
		{
			// The constructor deleted the file, so none is found at first.
			Assert.False(Settings.isSettingFile());
			Settings.Instance = new Settings { V_beep = true, Pitch = 7, DeviceName = "Speakers(StubAudio)", V_network_url = "http://127.0.0.1:8080/" };
			Settings.SaveToXmlFile();
			Assert.True(Settings.isSettingFile());

			Settings.Instance = new Settings();
			Settings.LoadFromXmlFile();
			Assert.True(Settings.Instance.V_beep);
			Assert.Equal(7, Settings.Instance.Pitch);
			Assert.Equal("Speakers(StubAudio)", Settings.Instance.DeviceName);
			Assert.Equal("http://127.0.0.1:8080/", Settings.Instance.V_network_url);
		}

		[Fact]
		public void OlderXmlFileLoadsAndIsStampedWithTheCurrentVersion()
		{
			// A file of an older ConfigVersion with only two values set.
			File.WriteAllText(SettingFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Settings><ConfigVersion>1.2</ConfigVersion><V_hardware>true</V_hardware><Len>4</Len></Settings>");
			Settings.LoadFromXmlFile();
			Assert.Equal("1.2", Settings.Instance.ConfigVersion);
			Assert.True(Settings.Instance.V_hardware);
			Assert.Equal(4, Settings.Instance.Len);
			// What the older file lacks keeps its default.
			Assert.Equal(10, Settings.Instance.Cyc);

			// Loading keeps the file's version; only ConfigVersionChange replaces it with
			// NowConfigVersion.
			Settings.ConfigVersionChange();
			Assert.Equal(Settings.NowConfigVersion(), Settings.Instance.ConfigVersion);
		}

		[Fact]
		public void BinaryFileRoundTrips()
		{
			Settings.Instance = new Settings { Wsoundtype = 1, Wsoundpath = "/tmp/alert.wav" };
			Settings.SaveToBinaryFile();

			Settings.Instance = new Settings();
			Settings.LoadFromBinaryFile();
			Assert.Equal(1, Settings.Instance.Wsoundtype);
			Assert.Equal("/tmp/alert.wav", Settings.Instance.Wsoundpath);
		}

		[Fact]
		public void BinaryFileOfAnotherTypeIsRefused()
		{
			// A List<string> serialized to the settings path makes LoadFromBinaryFile meet an
			// object of the wrong type.
			using (var fs = File.Create(SettingFile))
				new BinaryFormatter().Serialize(fs, new List<string> { "not settings" });
			Settings before = Settings.Instance;

			Assert.Throws<SerializationException>(() => Settings.LoadFromBinaryFile());
			// A refused file leaves the same instance in place rather than a new or partial one.
			Assert.Same(before, Settings.Instance);
		}

		[Fact]
		public void RegistryRoundTrips()
		{
			Settings.Instance = new Settings { EndTimerSec = 30, Wsoundvolume = 20 };
			// Resetting Settings.Instance between save and load means the asserted values can only
			// come back from the registry.
			Settings.SaveToRegistry();

			Settings.Instance = new Settings();
			Settings.LoadFromRegistry();
			Assert.Equal(30, Settings.Instance.EndTimerSec);
			Assert.Equal(20, Settings.Instance.Wsoundvolume);
		}
	}
}
