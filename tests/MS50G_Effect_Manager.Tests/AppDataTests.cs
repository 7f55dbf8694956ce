/*
 * Checks how AppData loads an encrypted effect archive, what error codes it returns for missing or
 * damaged archives, and how it keeps the last selection. Tests that need an archive other than the
 * shipped one go through LoadDat. It moves the shipped file aside and writes a test archive under
 * the folder name AppData looks for, then restores everything afterwards. Zip builds archives in
 * the same encrypted, single-folder form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace MS50G_Effect_Manager.Tests
{
    public class AppDataTests
    {
        private const string Folder = "MS-50G_Effect_Manager9_9";

        [Fact]
        public void ShippedArchiveListsItsEffectsAndSizesInSectors()
        {
            AppData appData = new AppData();
            // 0 means the archive and its list loaded with no missing effect.
            Assert.Equal(0, appData.LoadDat(new List<string>()));
            Assert.Equal(12, appData.ZdlCount());
            Assert.Equal(new[] { "BYPASS.ZDL" }, appData.MustWriteList);
            Assert.Equal("Compressor", appData.DisplayName(0));
            Assert.Equal("COMP.ZDL", appData.FileName(0));
            Assert.True(appData.IsDefault(0));
            Assert.False(appData.IsDefault(1));
            // With sector size 0 the raw size comes back. With 4096 it rounds up to whole sectors:
            // 12000 bytes take three sectors, 3 × 4096 = 12288.
            Assert.Equal(12000, appData.ZdlSize(0, 0));
            Assert.Equal(12288, appData.ZdlSize(0, 4096));
            Assert.Equal(8192, appData.ZdlSize(8, 4096));
            // The single must-write entry accounts for the whole 8192.
            Assert.Equal(8192, appData.TotalMustWriteSize(4096));
            appData.DeleteDatFolder();
        }

        public static IEnumerable<object[]> BrokenArchives()
        {
            // The codes rise with how far loading gets: 2 for no archive at all, 3 for a file that
            // is not a zip, 4 for a zip without the list file, 5 for a list that is not
            // well-formed XML.
            yield return new object[] { 2, null };
            yield return new object[] { 3, Encoding.ASCII.GetBytes("not a zip") };
            yield return new object[] { 4, Zip("COMP.ZDL", "") };
            yield return new object[] { 5, Zip("extractDat.zdl", "<ExtractDat><AppEffects>") };
        }

        [Theory]
        [MemberData(nameof(BrokenArchives))]
        public void MissingOrBrokenArchiveOrListGivesItsError(int expected, byte[] dat)
        {
            Assert.Equal(expected, LoadDat(dat, new List<string>(), new AppData()));
        }

        [Fact]
        public void MissingEffectIsReportedAndLoadingGoesOn()
        {
            string list = "<ExtractDat>"
                + "<AppEffects><DisplayName>Lost</DisplayName><FileName>LOST.ZDL</FileName></AppEffects>"
                + "<AppEffects><DisplayName>Kept</DisplayName><FileName>KEPT.ZDL</FileName></AppEffects>"
                + "</ExtractDat>";
            List<string> notFound = new List<string>();
            AppData appData = new AppData();
            // 6 reports that an effect named in the list has no file. Loading still goes on with
            // the remaining entries.
            Assert.Equal(6, LoadDat(Zip("extractDat.zdl", list, "KEPT.ZDL", "x"), notFound, appData));
            Assert.Equal(new[] { "Lost" }, notFound);
            Assert.Equal(1, appData.ZdlCount());
            Assert.Equal("Kept", appData.DisplayName(0));
        }

        [Fact]
        public void LastSelectedSurvivesToTheNextStart()
        {
            AppData first = new AppData();
            // A null list of missing names is accepted when the shipped archive loads.
            first.LoadDat(null);
            first.WriteLastSelectedInfo(new List<LastSelected>
            {
                new LastSelected { displayName = "Compressor", selectedState = false },
                new LastSelected { displayName = "Auto Wah", selectedState = true },
            });
            AppData next = new AppData();
            next.LoadDat(null);
            Assert.True(next.ReadLastSelectedInfo());
            Assert.False(next.LastSelected(0));
            Assert.True(next.LastSelected(1));
            Assert.False(next.LastSelected(2));
            next.DeleteDatFolder();
        }

        /// <summary>An archive as the program's own: protected by LoadDat's password, one folder.</summary>
        private static byte[] Zip(params string[] namesAndContents)
        {
            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream())
            {
                zip.Password = "#LQ+%gm$-B+z}.DZ";
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    zip.AddEntry(Folder + "/" + namesAndContents[i], namesAndContents[i + 1]);
                }
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Loads the given archive, or none, in place of the shipped one beside the program.</summary>
        private static int LoadDat(byte[] dat, List<string> notFound, AppData appData)
        {
            // The shipped archive is moved away so AppData cannot fall back to it; the given
            // archive, or nothing at all, is what it finds.
            string shipped = Path.Combine(Application.StartupPath, "MS-50G_Effect_Manager1_0.dat");
            string away = Path.Combine(Path.GetTempPath(), "ms50g-shipped.dat");
            string path = Path.Combine(Application.StartupPath, Folder + ".dat");
            File.Move(shipped, away);
            try
            {
                if (dat != null)
                {
                    // A null dat leaves no archive beside the program, which is the case expected
                    // to give 2.
                    File.WriteAllBytes(path, dat);
                }
                return appData.LoadDat(notFound);
            }
            finally
            {
                // The test archive is deleted before the shipped one returns, and the extracted
                // folder is always removed, even when loading throws.
                File.Delete(path);
                File.Move(away, shipped);
                appData.DeleteDatFolder();
            }
        }
    }
}
