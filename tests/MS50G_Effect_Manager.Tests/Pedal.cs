/*
 * Manages the pedal folder that the tests use as the pedal's storage, and opens MyMidi on the
 * pedal's ports. The assembly attribute runs tests one at a time, because they share this folder,
 * its environment variable, the MIDI ports and the archive file beside the program.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MS50G_Effect_Manager.Tests
{
    /// <summary>The stand-in pedal's folder, and MyMidi opened on its ports as MainForm opens them.</summary>
    internal static class Pedal
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ms50g-test-pedal");

        /// <summary>Plugs in an empty pedal.</summary>
        public static string Plug()
        {
            // Deleting first guarantees the plugged pedal is empty.
            Unplug();
            Directory.CreateDirectory(Folder);
            // Process-wide, so it applies to every test that runs after.
            Environment.SetEnvironmentVariable("MS50G_PEDAL_DIR", Folder);
            return Folder;
        }

        public static void Unplug()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        public static MyMidi Open()
        {
            MyMidi midi = new MyMidi();
            string name = MidiNative.DeviceName;
            // Single throws when no port, or more than one port, has the upper-cased name.
            int input = Enumerable.Range(0, midi.GetInputDeviceCount()).Single(i => midi.GetInputDeviceName(i).ToUpperInvariant() == name);
            int output = Enumerable.Range(0, midi.GetOutputDeviceCount()).Single(i => midi.GetOutputDeviceName(i).ToUpperInvariant() == name);
            Assert.True(midi.OpenInputDevice(input));
            Assert.True(midi.OpenOutputDevice(output));
            return midi;
        }
    }
}
