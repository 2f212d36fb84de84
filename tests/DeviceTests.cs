// The stand-in device starts the app as Android does: the first tutorial is loaded with the Getting Started
// page on a fresh device, and a second start with the same data folder resumes the saved battle.
using System;
using System.IO;
using Android.App;
using VelrinixDevice;
using Xunit;

/// <summary>
/// Uses the same serial collection as the other device tests.
/// </summary>
[Collection("device")]
public class DeviceTests
{
    [Fact]
    public void FreshStartLoadsTheFirstTutorialAndARestartResumesIt()
    {
        string data = Path.Combine(Path.GetTempPath(), "velrinix-device-" + Guid.NewGuid().ToString("N"));
        // A scenario file's second line is its title.
        string tutorial = File.ReadAllLines(Path.Combine(DeviceHost.AppDir, "Assets", "TUTORIAL_01_ASUW.scn"))[1];
        try
        {
            StringWriter first = new StringWriter();
            Device device = new Device(1280, 800, data, first);
            device.Start();
            device.Execute("dialog");
            device.Execute("quit");
            Assert.Contains("title: " + tutorial, first.ToString());
            Assert.Contains("dialog: Getting Started", first.ToString());
            // Quitting wrote the battle, and the second start resumes it.
            Assert.True(File.Exists(Path.Combine(data, "files", "battle.btl")));

            StringWriter second = new StringWriter();
            device = new Device(1280, 800, data, second);
            device.Start();
            device.Execute("dialog");
            device.Execute("quit");
            Assert.Contains("title: " + tutorial, second.ToString());
            // A resumed battle opens with no dialog.
            Assert.Contains("dialog: none", second.ToString());
        }
        finally { Directory.Delete(data, true); }
    }
}
