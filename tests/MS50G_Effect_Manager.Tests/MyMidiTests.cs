/*
 * Exercises MyMidi on the pedal's ports: device lookup and identity, timeouts and missing ports,
 * file transfer both ways, file listing and the pedal's refusals. Each test plugs in an empty
 * pedal folder through Pedal and deletes it in Dispose, and Pedal.Open finds and opens both ports
 * by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MS50G_Effect_Manager.Tests
{
    public class MyMidiTests : IDisposable
    {
        private readonly string _pedal = Pedal.Plug();

        public void Dispose()
        {
            Pedal.Unplug();
        }

        [Fact]
        public void FindsThePedalsPortsByNameAndReadsItsIdAndVersion()
        {
            MyMidi midi = Pedal.Open();
            Assert.Equal(0, midi.CheckDeviceID());
            // The id and version come from the identity reply that CheckDeviceID parses.
            Assert.Equal(0x58, midi._deviceID);
            Assert.Equal("1.00", midi._versionStr);
            Assert.Equal(1.0, midi._version);
            Assert.True(midi.CloseInputDevice());
            Assert.True(midi.CloseOutputDevice());
        }

        [Fact]
        public void AnUnpluggedPedalHasNoPortsAndItsOpenPortFails()
        {
            MyMidi midi = Pedal.Open();
            Pedal.Unplug();
            Assert.Equal(0, midi.GetInputDeviceCount());
            Assert.Equal(0, midi.GetOutputDeviceCount());
            // With the pedal gone, the open port fails to send, which gives -10833 rather than a
            // timeout.
            Assert.Equal(-10833, midi.CheckDeviceID());
        }

        [Fact]
        public void ARequestToAnotherDeviceIdTimesOut()
        {
            MyMidi midi = Pedal.Open();
            // The pedal ignores a request addressed to another id, so the wait runs its full three
            // seconds and returns -10829.
            midi._deviceID = 0x10;
            int semaphore = 0, status = 0;
            Assert.Equal(-10829, midi.SendGetSemaphore(ref semaphore, ref status));
        }

        [Fact]
        public void FileWrittenInChunksReadsBackTheSame()
        {
            byte[] data = new byte[5000];
            // A fixed seed gives the same 5000 bytes on every run, more than fits in one request.
            new Random(1).NextBytes(data);
            string folder = Path.Combine(Path.GetTempPath(), "ms50g-test-files");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "ROUND.ZDL"), data);
            MyMidi midi = Pedal.Open();

            midi.DoFileWrite(folder, "ROUND.ZDL");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_pedal, "ROUND.ZDL")));
            midi._binData = new byte[data.Length];
            midi.DoFileRead(folder, "ROUND.ZDL");
            Assert.Equal(data.Length, midi._binSize);
            Assert.Equal(data, midi._binData);
        }

        [Fact]
        public void FileListAndInfoComeFromThePedalsFiles()
        {
            File.WriteAllBytes(Path.Combine(_pedal, "B.ZDL"), new byte[5000]);
            File.WriteAllBytes(Path.Combine(_pedal, "A.ZDL"), new byte[10]);
            MyMidi midi = Pedal.Open();
            midi._fileList = new List<string>();
            midi._sizeList = new List<int>();

            // The list comes back sorted by name, with each size kept in step with its name.
            Assert.Equal(0, midi.GetFileList());
            Assert.Equal(new[] { "A.ZDL", "B.ZDL" }, midi._fileList);
            Assert.Equal(new[] { 10, 5000 }, midi._sizeList);
            Assert.Equal(0, midi.DoInfoRead());
            Assert.Equal(0u, midi.m_Info);
            Assert.Equal(2u, midi.m_Files);
            Assert.Equal(3u, midi.m_Sectors);
        }

        [Fact]
        public void ThePedalsRefusalsReachTheResults()
        {
            MyMidi midi = Pedal.Open();
            // Releasing first means the checks below start from a free semaphore whatever state
            // earlier tests left.
            midi.DoRelSemaphore();
            Assert.Equal(0, midi.DoRefSemaphore());
            // The first take gives 0, and a second take gives 1 because it is already held. After
            // one release, a second release gives 1 because nothing is held.
            Assert.Equal(0, midi.DoGetSemaphore());
            Assert.Equal(1, midi.DoGetSemaphore());
            Assert.Equal(1, midi.DoRefSemaphore());
            Assert.Equal(0, midi.DoRelSemaphore());
            Assert.Equal(1, midi.DoRelSemaphore());

            int errorCode = 0, status = 0;
            // The transport succeeds, and the first ref receives the value 1.
            Assert.Equal(0, midi.SendFileModeStart(2, ref errorCode, ref status));
            Assert.Equal(1, errorCode);
            uint handle = 0;
            // Opening a file the pedal does not have gives back a nonzero status.
            Assert.NotEqual(0, midi.SendFileOpen("MISSING.ZDL", 2, ref handle));
        }
    }
}
