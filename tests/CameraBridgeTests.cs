/*
 * Tests CameraBridge as a started program and through its ApplyRegistration and ConvertFrame. Each
 * instance registers into its own throwaway HKCU key, used as the classes root, with a placeholder
 * dll in a temporary folder, and Dispose deletes that key tree. The register test instead reads
 * the registry files Mono keeps under a fresh HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

public class CameraBridgeTests : IDisposable
{
    /// <summary>
    /// Bytes of one 1080 by 1920 RGBA frame, 8,294,400 in all.
    /// </summary>
    const int Frame = 1080 * 1920 * 4;
    /// <summary>
    /// A new GUID for each instance keeps tests apart, since xUnit builds one instance per test.
    /// </summary>
    readonly string testKey = @"Software\CameraBridgeTests\" + Guid.NewGuid().ToString("N");
    readonly RegistryKey classes;
    readonly string folder = Programs.Temp(), dll;

    public CameraBridgeTests()
    {
        classes = Registry.CurrentUser.CreateSubKey(testKey);
        dll = Path.Combine(folder, "BratalixVoiceCamera64-1.dll");
        File.WriteAllText(dll, "camera");
    }

    public void Dispose()
    {
        classes.Dispose();
        Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
    }

    [Fact]
    public void ResourcesReportsFiguresOrUnavailableAndRefusesABadEntry()
    {
        int gone;
        // Starts a process that exits at once, so its id is expected to name no running process
        // when resources probes it.
        using (var exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { exited.WaitForExit(); gone = exited.Id; }
        int self = Process.GetCurrentProcess().Id;
        var result = Programs.Run("CameraBridge", "resources " + self + "," + gone);
        Assert.Equal(0, result.Code);
        Assert.StartsWith("{\"processes\":[{\"pid\":" + self + ",\"handles\":", result.Text);
        Assert.Contains(",\"cpuSeconds\":", result.Text);
        Assert.Contains("{\"pid\":" + gone + ",\"unavailable\":true}],\"probeCpuSeconds\":", result.Text);
        Assert.Equal(1, Programs.Run("CameraBridge", "resources " + self + ",x").Code);
        Assert.Equal(1, Programs.Run("CameraBridge", "resources 0").Code);
    }

    // Mono keeps the per-user registry as folders under ~/.mono/registry, one values.xml a key.
    static Dictionary<string, string> Values(string home, string key)
    {
        // For example CLSID\{id}\InprocServer32 maps to
        // home/.mono/registry/CurrentUser/software/classes/clsid/{id}/inprocserver32/values.xml,
        // all lowercased; a key with no such file gives null, and the default value is read under
        // the name "".
        string file = Path.Combine(home, ".mono", "registry", "CurrentUser", @"software\classes\".Replace('\\', '/') + key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        if (!File.Exists(file)) return null;
        return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
    }

    [Fact]
    public void RegisterAndUnregisterThroughTheProgram()
    {
        // The program runs under this HOME, so its per-user registry writes land in the tree that
        // Values reads.
        string home = Programs.Temp(), item = CameraBridge.DeviceId(1);
        var result = Programs.Run("CameraBridge", "register \"" + dll + "\" 1", home);
        Assert.Equal("{\"ok\":true,\"operation\":\"register\",\"machineRegistration\":false}\n", result.Text.Replace("\r", ""));
        Assert.Equal(dll, Values(home, @"CLSID\" + item + @"\InprocServer32")[""]);
        Assert.Equal("Both", Values(home, @"CLSID\" + CameraBridge.PropertiesId + @"\InprocServer32")["ThreadingModel"]);
        var entry = Values(home, CameraBridge.CategoryRoot + item);
        Assert.Equal("备用画面-lorvitec", entry["FriendlyName"]);
        Assert.Equal(item, entry["CLSID"]);
        Assert.Equal("bratalix:camera-test:1", entry["DevicePath"]);

        Assert.Equal(0, Programs.Run("CameraBridge", "unregister \"" + dll + "\" 1", home).Code);
        Assert.Null(Values(home, CameraBridge.CategoryRoot + item));
        Assert.Null(Values(home, @"CLSID\" + CameraBridge.PropertiesId + @"\InprocServer32"));

        // Index 3 has a DeviceId and a name, as AddRetired uses them, but the register command
        // still refuses it and writes the message to stderr.
        result = Programs.Run("CameraBridge", "register \"" + dll + "\" 3", home);
        Assert.Equal(1, result.Code);
        Assert.Contains("Unknown formal camera device index.", result.Error);
    }

    [Fact]
    public void AForeignRegistrationIsLeftUnchanged()
    {
        string server = @"CLSID\" + CameraBridge.DeviceId(1) + @"\InprocServer32";
        using (var key = classes.CreateSubKey(server)) key.SetValue("", "/elsewhere/Other.dll");
        // A server value naming another dll makes registration throw before any category entry is
        // written.
        Assert.Throws<InvalidOperationException>(() => CameraBridge.ApplyRegistration(classes, true, dll, 1));
        using (var key = classes.OpenSubKey(server)) Assert.Equal("/elsewhere/Other.dll", key.GetValue(""));
        Assert.Null(classes.OpenSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(1)));
    }

    /// <summary>
    /// Writes a category entry and a server key for the index, both pointing at a -0.dll beside the
    /// test dll; extraValue adds one more value, Extra, to the entry.
    /// </summary>
    void AddRetired(int index, string extraValue = null)
    {
        using (var key = classes.CreateSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(index)))
        {
            key.SetValue("FriendlyName", CameraBridge.CameraNames[index]);
            key.SetValue("CLSID", CameraBridge.DeviceId(index));
            key.SetValue("DevicePath", CameraBridge.DevicePath(index));
            if (extraValue != null) key.SetValue("Extra", extraValue);
        }
        using (var key = classes.CreateSubKey(@"CLSID\" + CameraBridge.DeviceId(index) + @"\InprocServer32"))
        {
            key.SetValue("", Path.Combine(folder, "BratalixVoiceCamera64-0.dll"));
            key.SetValue("ThreadingModel", "Both");
        }
    }

    [Fact]
    public void RetiredEntriesMigrateAndForeignValuesRefuse()
    {
        AddRetired(3);
        // With migration on, registering index 1 also removes both keys of the retired index 3.
        CameraBridge.ApplyRegistration(classes, true, dll, 1, true);
        Assert.Null(classes.OpenSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(3)));
        Assert.Null(classes.OpenSubKey(@"CLSID\" + CameraBridge.DeviceId(3) + @"\InprocServer32"));
        Assert.NotNull(classes.OpenSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(1)));

        AddRetired(4, "foreign");
        // The Extra value makes the retired entry count as foreign, so the call throws without
        // removing index 4 or adding index 7.
        Assert.Throws<InvalidOperationException>(() => CameraBridge.ApplyRegistration(classes, true, dll, 7, true));
        Assert.NotNull(classes.OpenSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(4)));
        Assert.Null(classes.OpenSubKey(CameraBridge.CategoryRoot + CameraBridge.DeviceId(7)));
    }

    [Fact]
    public void ThePropertyServerGoesOnlyWithTheLastDevice()
    {
        string properties = @"CLSID\" + CameraBridge.PropertiesId + @"\InprocServer32";
        // The property server is shared: registering two devices and removing one keeps it, and
        // removing the second takes it away.
        CameraBridge.ApplyRegistration(classes, true, dll, 0);
        CameraBridge.ApplyRegistration(classes, true, dll, 1);
        CameraBridge.ApplyRegistration(classes, false, dll, 1);
        Assert.NotNull(classes.OpenSubKey(properties));
        Assert.Null(classes.OpenSubKey(@"CLSID\" + CameraBridge.DeviceId(1)));
        CameraBridge.ApplyRegistration(classes, false, dll, 0);
        Assert.Null(classes.OpenSubKey(properties));
    }

    [Fact]
    public void SendPublishesPipedFramesAndRefusesOtherRates()
    {
        var frame = new byte[Frame];
        var result = Programs.Run("CameraBridge", "send 30", input: stdin => {
            var clock = Stopwatch.StartNew();
            // Three all-zero frames 300 ms apart, with stdin held open until about 2.4 s have
            // passed before Run closes it.
            for (int i = 0; i < 3; i++) { stdin.Write(frame, 0, frame.Length); stdin.Flush(); Thread.Sleep(300); }
            Thread.Sleep(Math.Max(0, 2400 - (int)clock.ElapsedMilliseconds));
        });
        Assert.Equal(0, result.Code);
        var lines = result.Error.Replace("\r", "").Split('\n');
        Assert.Equal("{\"type\":\"ready\",\"width\":1080,\"height\":1920,\"fps\":30,\"format\":\"RGBA\"}", lines[0]);
        Assert.StartsWith("{\"type\":\"frames\",\"received\":3,\"published\":", lines[1]);
        Assert.Equal(1, Programs.Run("CameraBridge", "send 45").Code);
    }

    [Fact]
    public void ConvertFrameFlipsRowsSwapsBytesAndDividesByAlpha()
    {
        // The table as SendFrames builds it.
        var table = new byte[65536];
        // Row 0 of the table stays zero, so a pixel with alpha 0 converts to black; other entries
        // are channel * 255 / alpha, rounded and capped at 255.
        for (int divisor = 1; divisor < 256; divisor++)
            for (int channel = 0; channel < 256; channel++)
                table[(divisor << 8) | channel] = (byte)Math.Min(255, (channel * 255 + divisor / 2) / divisor);
        byte[] source = new byte[Frame], target = Enumerable.Repeat((byte)0xEE, Frame).ToArray();
        // Three pixels at the start of the first source row: half-transparent, alpha 0 and opaque.
        new byte[] { 40, 80, 100, 128, 1, 2, 3, 0, 10, 20, 30, 255 }.CopyTo(source, 0);
        Programs.Call(typeof(CameraBridge), "ConvertFrame", source, target, table);
        int last = Frame - 1080 * 4;
        // The first source row lands in the last target row with red and blue swapped: 40 at alpha
        // 128 gives (40 * 255 + 64) / 128 = 80, 80 gives 159, 100 gives 199, and the opaque pixel
        // keeps its values.
        Assert.Equal(new byte[] { 199, 159, 80, 128, 0, 0, 0, 0, 30, 20, 10, 255 }, target.Skip(last).Take(12).ToArray());
        // The all-zero last source row overwrites the 0xEE fill at the start of the target.
        Assert.Equal(new byte[4], target.Take(4).ToArray());
    }
}
