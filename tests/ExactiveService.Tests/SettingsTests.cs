/*
 * Exercises the instrument settings layer along four paths: registry settings written and read
 * back (also after the ShadowDevices key is gone), the text form of an initialization snapshot
 * built from configuration files and licenses, change notification when a configuration file
 * appears, and parsing of the semicolon-separated properties string. xUnit builds a new instance
 * for each test, so each test gets its own temporary folder, created in the constructor and
 * deleted in Dispose. TestSettings points the instrument path at that folder, so files a test
 * writes there become the instrument's static configuration. The registry test removes its device
 * keys in a finally block so a failed assertion leaves no entry behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Client.OfflineConfiguration;
using Brimerel.Prometheus.Manager.Com;
using Microsoft.Win32;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// An instrument's settings in the registry, its initialization snapshot, static configuration and properties.
    /// In the Remoting collection: Mono's registry fails when the service adds and deletes instruments in the
    /// device lists while this test writes and deletes its own entry there.
    /// </summary>
    [Collection("Remoting")]
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            // The folder must exist before TestSettings hands it out as the instrument path that
            // configuration loading reads.
            Directory.CreateDirectory(m_directory);
            m_settings = new TestSettings(m_directory);
        }

        public void Dispose()
        {
            // The recursive delete also removes the .cfg, .txt and .tmp files the tests write.
            Directory.Delete(m_directory, true);
        }

        [Fact]
        public void RegistrySettingsReadBackEqualAndReservePortBlock()
        {
            const int id = 9401;
            // These are the ports listed before this test adds its entry; they are subtracted
            // later so only the new instrument's ports remain.
            List<int> configured = InstrumentConfigurationControl.GetServerPortList();
            try
            {
                RegistryInstrumentSettings written = new RegistryInstrumentSettings(id, true);
                // An id with no stored entry reads back a base port of 0.
                Assert.Equal(0, written.BasePort);
                written.BasePort = 6418;
                written.InstrumentPath = m_directory;
                // A null log path must come back null, not empty, for AssertEqual to pass.
                written.LogPath = null;
                written.MaxAuditRecordLength = 80;
                written.PublicName = "Bench";
                written.Properties = "InstrumentType=2;AdMask=3";
                written.MacAddress = 0x001122334455;
                written.NetworkAddress = IPAddress.Parse("192.168.7.12");
                written.LastKnownInstrumentInitialization = "Exactive Series 1.0\nSetting.Id=9401\n";
                written.WriteTo(id);

                // The entry is read back twice: once as written, and once after the ShadowDevices
                // key is deleted, which shows every value can still be read without that key.
                AssertEqual(written, new RegistryInstrumentSettings(id, true));
                Registry.LocalMachine.DeleteSubKeyTree(Constants.DevicePath(Constants.Path.ShadowDevices, id));
                AssertEqual(written, new RegistryInstrumentSettings(id, true));

                List<int> ports = InstrumentConfigurationControl.GetServerPortList();
                configured.ForEach(port => ports.Remove(port));
                ports.Sort();
                // Base port 6418 reserves a block of ten consecutive ports, 6418 through 6427, and
                // nothing else appears in the list.
                Assert.Equal(Enumerable.Range(6418, 10), ports);
            }
            finally
            {
                // Passing false keeps DeleteSubKeyTree from throwing when the key is absent,
                // because the success path already deleted the shadow key and a failure may come
                // before WriteTo.
                Registry.LocalMachine.DeleteSubKeyTree(Constants.DevicePath(Constants.Path.ShadowDevices, id), false);
                Registry.LocalMachine.DeleteSubKeyTree(Constants.DevicePath(Constants.Path.XCaliburDevices, id), false);
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(Constants.DevicePath(Constants.Path.XCaliburDevices, id)));
        }

        [Fact]
        public void InitializationRoundTripsToSameText()
        {
            // The .cfg value holds an equals sign, a CRLF and a backslash so the escaping checked
            // below is exercised; the .txt file shows that a file without the .cfg extension stays
            // out of the snapshot.
            File.WriteAllText(Path.Combine(m_directory, "Source.cfg"), "Spray=3.5\r\nHeater=300\\ok");
            File.WriteAllText(Path.Combine(m_directory, "Notes.txt"), "not configuration");
            LicenseDescriptionDictionary licenses = new LicenseDescriptionDictionary();
            licenses["Tune"] = new LicenseDescription(new DateTime(2031, 5, 6, 0, 0, 0, DateTimeKind.Utc));
            licenses["Service=Full"] = new LicenseDescription(DateTime.MaxValue);
            // Holds the same licenses inserted in the opposite order; its identical serialization
            // shows the text does not depend on insertion order.
            LicenseDescriptionDictionary reordered = new LicenseDescriptionDictionary();
            reordered["Service=Full"] = licenses["Service=Full"];
            reordered["Tune"] = licenses["Tune"];

            using (InstrumentStaticConfiguration configuration = new InstrumentStaticConfiguration())
            {
                configuration.ReplaceInstrument(m_settings);
                string text = new InstrumentInitialization(configuration, licenses, m_settings).Serialize("Exactive Series");
                Version version;
                InstrumentInitialization back = InstrumentInitialization.Deserialize(text, "Exactive Series", out version);

                // Serializing the deserialized snapshot reproduces the text exactly, so the reader
                // keeps everything the writer emits.
                Assert.Equal(text, back.Serialize("Exactive Series"));
                Assert.Equal(text, new InstrumentInitialization(configuration, reordered, m_settings).Serialize("Exactive Series"));
                Assert.Equal(licenses, back.Licenses);
                Assert.Equal(new Version(1, 0), version);
                // Each entry is keyed "Configuration." plus the file name and ends with a newline;
                // in the value, = becomes \=, CR and LF become \r and \n, and a backslash doubles
                // to \\.
                Assert.Contains("Configuration.Source.cfg=Spray\\=3.5\\r\\nHeater\\=300\\\\ok\n", text);
                Assert.DoesNotContain("Notes.txt", text);
            }
        }

        /// <summary>
        /// Both a null text and a header naming another series give an empty snapshot and a null
        /// version rather than an exception.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("Other Series 1.0\nLicense.Tune=5\n")]
        public void UnreadableInitializationIsEmpty(string text)
        {
            Version version;
            InstrumentInitialization initialization = InstrumentInitialization.Deserialize(text, "Exactive Series", out version);
            Assert.Empty(initialization.Licenses);
            Assert.Null(version);
        }

        [Fact]
        public void ConfigurationFileChangeRaisesValuesChanged()
        {
            using (InstrumentStaticConfiguration configuration = new InstrumentStaticConfiguration())
            using (ManualResetEvent changed = new ManualResetEvent(false))
            {
                configuration.ReplaceInstrument(m_settings);
                // The handler is attached before the file appears so the event cannot fire
                // unobserved.
                configuration.ValuesChanged += (sender, e) => changed.Set();
                // Moved into place whole: the poll may otherwise read the file before its text is in it.
                File.WriteAllText(Path.Combine(m_directory, "Lens.tmp"), "Gain=2");
                File.Move(Path.Combine(m_directory, "Lens.tmp"), Path.Combine(m_directory, "Lens.cfg"));

                // Waits up to ten seconds for the folder poll to notice the new file.
                Assert.True(changed.WaitOne(10000));
                // Values are keyed by file name and hold the file's raw text.
                Assert.Equal("Gain=2", configuration.GetValues(m_settings.ServerId)["Lens.cfg"]);
            }
        }

        [Fact]
        public void PropertiesStringSetsTypeAndAdMask()
        {
            // Parsing ignores key case, spaces around names and values, unknown keys and a
            // trailing semicolon.
            OfflineInstrumentProperties properties = new OfflineInstrumentProperties(" adMask=2; InstrumentType = 1;Unknown=7;");
            Assert.Equal(1, properties.InstrumentType);
            // Mask 2 has bit 1 set and bit 0 clear, which the next two asserts read as only the
            // second AD being present.
            Assert.Equal(2u, properties.AdMask);
            Assert.False(properties.HasFirstAd);
            Assert.True(properties.HasSecondAd);
            // ToString writes only the two known keys, in canonical case and fixed order.
            Assert.Equal("InstrumentType=1;AdMask=2", properties.ToString());

            properties.Evaluate("InstrumentType=x;AdMask=-1");
            // Evaluate replaces the earlier values: an unparsable type and a negative mask both
            // become 0 instead of keeping 1 and 2.
            Assert.Equal("InstrumentType=0;AdMask=0", properties.ToString());
        }

        private static void AssertEqual(RegistryInstrumentSettings expected, RegistryInstrumentSettings actual)
        {
            // Initialized must be true on the read-back settings, so the entry is required to
            // exist in the registry.
            Assert.True(actual.Initialized);
            Assert.Equal(expected.BasePort, actual.BasePort);
            Assert.Equal(expected.InstrumentPath, actual.InstrumentPath);
            Assert.Equal(expected.LogPath, actual.LogPath);
            Assert.Equal(expected.MaxAuditRecordLength, actual.MaxAuditRecordLength);
            Assert.Equal(expected.PublicName, actual.PublicName);
            Assert.Equal(expected.Properties, actual.Properties);
            Assert.Equal(expected.MacAddress, actual.MacAddress);
            Assert.Equal(expected.NetworkAddress, actual.NetworkAddress);
            Assert.Equal(expected.LastKnownInstrumentInitialization, actual.LastKnownInstrumentInitialization);
        }

        /// <summary>
        /// Settings of a test instrument whose instrument path is the test's folder.
        /// </summary>
        private sealed class TestSettings : IIdInstrumentSettings
        {
            public TestSettings(string path)
            {
                InstrumentPath = path;
            }

            public int Id { get { return 9402; } }
            /// <summary>
            /// ServerId equals Id; the change test looks up configuration values by ServerId.
            /// </summary>
            public int ServerId { get { return 9402; } }
            public string Name { get { return "Brimerel Exactive9402"; } }
            public bool Initialized { get { return true; } }
            public int BasePort { get { return 6428; } }
            public string LogPath { get { return null; } }
            public string InstrumentPath { get; private set; }
            public long MacAddress { get { return 0x0A0B0C0D0E0F; } }
            public IPAddress NetworkAddress { get { return IPAddress.Parse("10.1.2.3"); } }
            public int MaxAuditRecordLength { get { return 0; } }
            public string PublicName { get { return "Bench"; } }
            public string Properties { get { return "InstrumentType=2;AdMask=1"; } }
        }

        /// <summary>
        /// A GUID in the name gives each test instance its own folder, so runs never share files.
        /// </summary>
        private readonly string m_directory = Path.Combine(Path.GetTempPath(), "SettingsTests-" + Guid.NewGuid().ToString("N"));
        private readonly TestSettings m_settings;
    }
}
