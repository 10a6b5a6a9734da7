/*
 * Each test works in a new temp folder that Dispose deletes with its contents. Unverifiable is a
 * fixed string that LicenseSet.CreateFrom accepts as a licence set but that grants nothing. The
 * tests check that text which is not a licence yields null, that a file with a garbage line and
 * this string yields one set with target type None and no licences for any version or id, and that
 * a missing file reads as empty while written lines are read back.
 */
using System;
using System.IO;
using System.Linq;
using Brimerel.Exactive.Licensing;
using Brimerel.Exactive.Licensing.Source;
using Brimerel.Exactive.Licensing.Target;
using Brimerel.Prometheus.Manager.Client.Licensing;
using Xunit;

namespace ExactiveService.Tests
{
    /// <summary>
    /// Licence files and the licence check; no licence may pass, so only the negative and plain paths.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        private const string Unverifiable = "QnJpbWVyZWwgRXhhY3RpdmUgbGljZW5jZQ==";

        public LicensingTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void GarbageIsNoLicence()
        {
            // A LicenseFile made from an empty array of lines serves as a source that has no file
            // behind it.
            LicenseSource memory = new LicenseFile(new string[0]).Source;
            Assert.Null(LicenseSet.CreateFrom("", memory));
            Assert.Null(LicenseSet.CreateFrom("not a licence", memory));
            Assert.Null(LicenseSet.CreateFrom("QnJ", memory));
        }

        [Fact]
        public void UnverifiableLicenceInFileGrantsNothing()
        {
            string path = Path.Combine(m_folder, "ExactiveLicenses.txt");
            File.WriteAllLines(path, new[] { "garbage line", Unverifiable });
            LicenseFile file = new LicenseFile(path);
            Licenses licenses = new Licenses();
            licenses.Add(file);

            // The garbage line yields no set, so the file holds exactly one, built from the
            // string.
            LicenseSet set = Assert.Single(file.Licenses);
            Assert.Equal(Unverifiable, set.LicenseString);
            Assert.Equal(LicenseTargetType.None, set.TargetType);
            // Whether a non-zero id or 0 is asked for, no licence is granted.
            Assert.Empty(licenses.GetLicensesFor(new Version(1, 0), 0x0011223344556677L, true));
            Assert.Empty(licenses.GetLicensesFor(new Version(1, 0), 0, true));
        }

        [Fact]
        public void MissingFileIsEmptyAndWrittenLinesAreReadBack()
        {
            string path = Path.Combine(m_folder, "Licenses.txt");
            LicenseFile file = new LicenseFile(path);
            // The reader is created before the file exists; the final check shows that it still
            // returns the line written later through the other LicenseFile.
            LicenseFile reader = new LicenseFile(path);
            Assert.Empty(file.Licenses);
            Assert.Empty(reader.Licenses);
            Assert.Equal(LicenseSourceType.File, ((DiskSource)file.Source).Type);

            file.Add(LicenseSet.CreateFrom(Unverifiable, file.Source));
            file.Write();
            Assert.Equal(new[] { Unverifiable }, new LicenseFile(path).Licenses.Select(set => set.LicenseString));
            Assert.Equal(new[] { Unverifiable }, reader.Licenses.Select(set => set.LicenseString));
        }

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "LicensingTests" + Guid.NewGuid().ToString("N"));
    }
}
