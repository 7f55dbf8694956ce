/*
 * Drives the main window through its controls and checks labels, button states and the files that
 * end up in the pedal folder. Each test gets an empty pedal from the field initializer and starts
 * without a saved selection, because the constructor deletes LastSelected.xml; Dispose deletes the
 * pedal again. TestForm shows the form so its start-up work runs, and exposes protected members
 * and controls by name. The write tests run the writing job on another thread, or through the
 * button, and pump messages while polling for its result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MS50G_Effect_Manager.Tests
{
    /// <summary>The main window's jobs, under Xvfb, against the stand-in pedal.</summary>
    public class MainFormTests : IDisposable
    {
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "MS-50G_Effect_Manager");
        /// <summary>
        /// Every test instance plugs in a fresh empty pedal, so files from one test do not reach
        /// the next.
        /// </summary>
        private readonly string _pedal = Pedal.Plug();

        private class TestForm : MainForm
        {
            public TestForm()
            {
                // Show raises Load, so the archive is read and the pedal is searched before any
                // assertion.
                Show();
            }

            public AppData Data { get { return _appData; } }

            public void Write()
            {
                StartWritingProcess();
            }

            public string TextOf(string control)
            {
                // Controls[name] finds only direct children of the form, so every control named in
                // these tests sits at the top level.
                return Controls[control].Text;
            }

            public void Press(string button)
            {
                ((Button)Controls[button]).PerformClick();
            }

            public bool IsEnabled(string control)
            {
                return Controls[control].Enabled;
            }

            public CheckedListBox List { get { return (CheckedListBox)Controls["SelectEffectsListBox"]; } }
        }

        public MainFormTests()
        {
            File.Delete(Path.Combine(TempFolder, "LastSelected.xml"));
        }

        public void Dispose()
        {
            Pedal.Unplug();
        }

        [Fact]
        public void StartListsTheDefaultsAndFindsThePedal()
        {
            using (TestForm form = new TestForm())
            {
                Assert.Equal(12, form.List.Items.Count);
                // With no saved selection, these five effects are checked by default.
                Assert.Equal(new[] { 0, 2, 3, 5, 9 }, form.List.CheckedIndices.Cast<int>());
                Assert.Equal("Remain  77%", form.TextOf("RemainLabel"));
                Assert.Equal("5 / 12", form.TextOf("SelectedNumLabel"));
                Assert.Equal("MS-50G found.", form.TextOf("FoundLabel"));
                Assert.True(form.IsEnabled("WriteEffectsButton"));
            }
        }

        [Fact]
        public void CheckingEffectsUpdatesRemainCountAndWrite()
        {
            using (TestForm form = new TestForm())
            {
                ProgressBar remain = (ProgressBar)form.Controls["RemainProgress"];
                form.List.SetItemChecked(1, true);
                Assert.Equal("Remain  76%", form.TextOf("RemainLabel"));
                Assert.Equal("6 / 12", form.TextOf("SelectedNumLabel"));

                form.Press("SelectAllButton");
                Assert.Equal("12 / 12", form.TextOf("SelectedNumLabel"));
                // Checking all twelve overfills the pedal: the label goes negative, the bar stays
                // at its maximum of 100 and turns red, and Write is disabled.
                Assert.Equal("Remain  -12%", form.TextOf("RemainLabel"));
                Assert.Equal(100, remain.Value);
                Assert.Equal(Color.FromArgb(0xff, 0, 0).ToArgb(), remain.ForeColor.ToArgb());
                Assert.False(form.IsEnabled("WriteEffectsButton"));

                form.Press("SelectNoneButton");
                Assert.Equal("0 / 12", form.TextOf("SelectedNumLabel"));
                // Write also needs at least one effect checked, not only room on the pedal.
                Assert.False(form.IsEnabled("WriteEffectsButton"));
                form.List.SetItemChecked(2, true);
                Assert.True(form.IsEnabled("WriteEffectsButton"));
            }
        }

        [Fact]
        public void RescanFollowsThePedal()
        {
            using (TestForm form = new TestForm())
            {
                // Deleting the folder makes the pedal disappear for the next rescan.
                Pedal.Unplug();
                form.Press("RescanDeviceButton");
                Assert.Equal("Device not found.", form.TextOf("FoundLabel"));
                Assert.False(form.IsEnabled("WriteEffectsButton"));
                Pedal.Plug();
                form.Press("RescanDeviceButton");
                Assert.Equal("MS-50G found.", form.TextOf("FoundLabel"));
                Assert.True(form.IsEnabled("WriteEffectsButton"));
            }
        }

        [Fact]
        public void WriteEffectsLeavesTheMustWriteAndCheckedEffectsOnThePedal()
        {
            // A file already on the pedal must be gone after the write.
            File.WriteAllText(Path.Combine(_pedal, "OLD.ZDL"), "erased by the format");
            using (TestForm form = new TestForm())
            {
                form.List.SetItemChecked(1, true);
                form.List.SetItemChecked(8, true);

                // The write runs on a background thread so that this thread can pump messages and
                // see the alert it opens.
                Thread writer = new Thread(form.Write) { IsBackground = true };
                writer.Start();
                Form alert = null;
                // Polls every 10 ms for up to about 30 seconds, until a second form opens.
                for (int i = 0; i < 3000 && alert == null; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                    alert = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                }
                Assert.NotNull(alert);
                string title = alert.Text;
                // The alert is closed through Invoke, on the thread that owns it, so the writer
                // can finish.
                alert.Invoke((Action)alert.Close);
                // The completion alert is the one without a title; the error alerts have one.
                Assert.Equal("", title);
                Assert.True(writer.Join(5000));
                Application.DoEvents();
                Assert.Equal(100, ((ProgressBar)form.Controls["WriteProgress"]).Value);

                string archive = Path.Combine(TempFolder, "ExtractDat", form.Data.DatFolderName);
                // Expected are the must-write files plus every checked effect, and nothing else.
                // Each is compared byte for byte with the extracted archive.
                string[] expected = form.Data.MustWriteList.Concat(form.List.CheckedIndices.Cast<int>().Select(form.Data.FileName)).OrderBy(n => n).ToArray();
                Assert.Equal(expected, Directory.GetFiles(_pedal).Select(Path.GetFileName).OrderBy(n => n));
                foreach (string name in expected)
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(archive, name)), File.ReadAllBytes(Path.Combine(_pedal, name)));
                }
            }
            using (TestForm next = new TestForm())
            {
                // Effects 1 and 8, checked before the write, come back on the next start, so the
                // selection was saved after writing.
                Assert.Equal(new[] { 0, 1, 2, 3, 5, 8, 9 }, next.List.CheckedIndices.Cast<int>());
            }
        }

        [Fact]
        public void ClosingTheWindowDuringAWriteStopsAfterAWholeFile()
        {
            TestForm form = new TestForm();
            string archive = Path.Combine(TempFolder, "ExtractDat", form.Data.DatFolderName);
            var sources = Directory.GetFiles(archive).ToDictionary(Path.GetFileName, File.ReadAllBytes);
            string largest = Path.Combine(_pedal, form.Data.FileName(9));
            // Here the write starts from the button on this thread, so it runs while messages are
            // pumped below.
            form.Press("WriteEffectsButton");
            // Waits until the file of effect 9 exists before closing the window in the middle of
            // writing.
            for (int i = 0; i < 3000 && !File.Exists(largest); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            form.Close();
            Assert.True(form.IsDisposed);
            string[] written = Directory.GetFiles(_pedal);
            // The file list taken right after closing must stay the same one second later, and
            // every file in it must be complete.
            Thread.Sleep(1000);
            Assert.Empty(Application.OpenForms);
            Assert.Equal(written, Directory.GetFiles(_pedal));
            foreach (string file in written)
            {
                Assert.Equal(sources[Path.GetFileName(file)], File.ReadAllBytes(file));
            }
            // The stopped write leaves the pedal in file mode with the semaphore held.
            MyMidi midi = Pedal.Open();
            // Ending file mode and releasing the semaphore lets later tests open the pedal
            // normally.
            midi.DoFileModeEnd();
            midi.DoRelSemaphore();
        }

        [Fact]
        public void HelpDialogsShowTheVersionAndTheLicence()
        {
            using (AboutAppForm about = new AboutAppForm())
            {
                Assert.Equal("Version 1.0.0", about.Controls["VersioLabel"].Text);
                Assert.NotNull(((PictureBox)about.Controls["pictureBox1"]).Image);
            }
            using (LicenseInformatinForm license = new LicenseInformatinForm())
            {
                Assert.Contains("DotNetZip", license.Controls["textBox1"].Text);
            }
        }

        [Fact]
        public void ExitRemovesTheExtractedArchive()
        {
            TestForm form = new TestForm();
            Assert.True(Directory.Exists(Path.Combine(TempFolder, "ExtractDat")));
            form.Press("ExitButton");
            Assert.True(form.IsDisposed);
            // Exit deletes the extracted archive folder that start-up created.
            Assert.False(Directory.Exists(Path.Combine(TempFolder, "ExtractDat")));
        }
    }
}
