/*
 * Covers static helpers of the platform layer. IpV4AddressRanges.Parse accepts single addresses,
 * from-to pairs and CIDR blocks, trims whitespace, skips blank elements, gives an empty set for
 * null and throws FormatException when any element is malformed. HelpMapper.Compile writes an .hmx
 * file next to each .hmap it can compile and returns how many it compiled. SleepDetector raises
 * StateChanged only when the state actually changes, and not at all after Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceProcess;
using Brimerel.Prometheus.Manager.IP;
using Brimerel.Prometheus.Service;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// BOOTP address ranges, help mapping compilation and sleep detection.
    /// </summary>
    public class PlatformTests
    {
        [Theory]
        [InlineData("10.0.0.300")]
        [InlineData("10.0.0")]
        [InlineData("10.0.0.9-10.0.0.1")]
        [InlineData("10.0.0.0/33")]
        public void MalformedBootpRangeIsRejected(string element)
        {
            // The first element is valid, so the FormatException shows that one bad element is
            // enough to refuse the whole list: an octet over 255, only three octets, a range whose
            // start is above its end, and a prefix longer than 32.
            Assert.Throws<FormatException>(() => IpV4AddressRanges.Parse(new[] { "10.1.0.1", element }));
        }

        [Fact]
        public void BootpRangesContainTheirAddresses()
        {
            IpV4AddressRanges ranges = IpV4AddressRanges.Parse(new[] { "10.0.0.5-10.0.0.9", " 192.168.1.77/24 ", "172.16.0.1", " " });
            Assert.True(ranges.Contains(IPAddress.Parse("10.0.0.9")));
            Assert.False(ranges.Contains(IPAddress.Parse("10.0.0.10")));
            Assert.True(ranges.Contains(IPAddress.Parse("192.168.1.0")));
            Assert.True(ranges.Contains(IPAddress.Parse("192.168.1.255")));
            Assert.True(ranges.Contains(IPAddress.Parse("172.16.0.1")));
            Assert.False(IpV4AddressRanges.Parse(null).Contains(IPAddress.Parse("172.16.0.1")));
        }

        [Fact]
        public void HelpMapperCompilesMappingFilesOfFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "HelpMapperTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Comment lines, blank lines and spaces around "=" are accepted in a mapping file.
                File.WriteAllText(Path.Combine(folder, "Tune.hmap"), "# tune page\nIDH_SPRAY = spray.htm\n\nIDH_LENS=lens.htm\n");
                File.WriteAllText(Path.Combine(folder, "Method.hmap"), "IDH_METHOD=method.htm");
                // A key given twice makes this file fail, so only 2 of the 3 files compile and no
                // Broken.hmx is written.
                File.WriteAllText(Path.Combine(folder, "Broken.hmap"), "IDH_A=a.htm\nIDH_A=b.htm");

                Assert.Equal(2, HelpMapper.Compile(folder, false));
                Assert.False(File.Exists(Path.Combine(folder, "Broken.hmx")));
                using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "Tune.hmx"))))
                {
                    // An .hmx file holds the pair count and then each key and its value as
                    // length-prefixed strings, sorted by key: IDH_LENS comes before IDH_SPRAY
                    // although the source lists SPRAY first.
                    Assert.Equal(2, reader.ReadInt32());
                    Assert.Equal(new[] { "IDH_LENS", "lens.htm", "IDH_SPRAY", "spray.htm" },
                        new[] { reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString() });
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SleepDetectorRaisesOncePerChange()
        {
            List<PowerBroadcastStatus> raised = new List<PowerBroadcastStatus>();
            SleepDetector detector = new SleepDetector();
            detector.StateChanged += (sender, e) => raised.Add(e.Value);

            detector.StateChangeByService(PowerBroadcastStatus.Suspend);
            // A second Suspend in a row is no change and raises nothing; the Suspend after Dispose
            // raises nothing either.
            detector.StateChangeByService(PowerBroadcastStatus.Suspend);
            detector.StateChangeByService(PowerBroadcastStatus.ResumeSuspend);
            detector.Dispose();
            detector.StateChangeByService(PowerBroadcastStatus.Suspend);

            Assert.Equal(new[] { PowerBroadcastStatus.Suspend, PowerBroadcastStatus.ResumeSuspend }, raised.ToArray());
        }
    }
}
