/*
 * Tests voice-loopback against wav endpoints that Tone writes into the folder named by
 * VOICE_LOOPBACK_ENDPOINTS: the --list JSON, capture's spectrum frames, the private ToMonoFloat
 * and unknown modes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Xunit;

public class VoiceLoopbackTests
{
    // A stereo 16-bit tone of the given frequency, one endpoint of the folder.
    static void Tone(string folder, string name, int frequency)
    {
        // One second of a 44.1 kHz stereo 16-bit tone at amplitude 0.37, the same sample written
        // to both channels.
        using (var writer = new WaveFileWriter(Path.Combine(folder, name), new WaveFormat(44100, 16, 2)))
            for (int i = 0; i < 44100; i++)
            {
                float sample = (float)(0.37 * Math.Sin(2 * Math.PI * frequency * i / 44100));
                writer.WriteSample(sample); writer.WriteSample(sample);
            }
    }

    [Fact]
    public void ListNamesEveryEndpointAndMarksTheDefault()
    {
        string folder = Programs.Temp();
        Tone(folder, "Speakers.wav", 440);
        // Ordinal order puts Speakers.wav first, so it is the default.
        Tone(folder, "耳机 Headset.wav", 440);
        var result = Programs.Run("voice-loopback", "--list", null, null, "VOICE_LOOPBACK_ENDPOINTS", folder);
        Assert.Equal(0, result.Code);
        Assert.Equal("{\"default\":\"Speakers.wav\",\"devices\":[{\"id\":\"Speakers.wav\",\"name\":\"Speakers\",\"isDefault\":true}," +
            "{\"id\":\"耳机 Headset.wav\",\"name\":\"耳机 Headset\",\"isDefault\":false}]}", result.Text);
    }

    [Fact]
    public void CaptureWritesSpectrumFramesWithTheTonesBarLoudest()
    {
        string folder = Programs.Temp();
        Tone(folder, "Tone.wav", 2000);
        // The id nope matches no endpoint, yet capture runs on Tone, the only one; stdin stays
        // open 1.2 s before Run closes it.
        var result = Programs.Run("voice-loopback", "--capture nope", null, stdin => Thread.Sleep(1200), "VOICE_LOOPBACK_ENDPOINTS", folder);
        Assert.Equal(0, result.Code);
        Assert.Contains("INFO: device=Tone 44100Hz 2ch 16bit Pcm", result.Error);
        // Each frame is 262 bytes, the six header bytes checked below and 256 bars, and 1.2 s must
        // yield at least ten.
        Assert.Equal(0, result.Output.Length % 262);
        Assert.True(result.Output.Length / 262 >= 10);
        for (int offset = 0; offset < result.Output.Length; offset += 262)
            Assert.Equal(new byte[] { (byte)'S', (byte)'P', (byte)'E', (byte)'C', 0, 1 }, result.Output.Skip(offset).Take(6).ToArray());
        // 2000 Hz is FFT bin 46 of 1024 at 44.1 kHz, which falls in bar 33 (bins 46 to 47).
        var bars = result.Output.Skip(result.Output.Length - 256).ToArray();
        Assert.Equal(33, Array.IndexOf(bars, bars.Max()));
    }

    [Fact]
    public void MonoConversionAveragesPcm16AndFloatChannels()
    {
        // Two stereo frames of 16-bit little-endian samples: 0x4000 is 0.5 and 0xC000 is -0.5,
        // averaging 0, then 0.5 and 0.25 average 0.375; the odd ninth byte is dropped.
        var pcm = new byte[] { 0x00, 0x40, 0x00, 0xC0, 0x00, 0x40, 0x00, 0x20, 0xFF };
        Assert.Equal(new[] { 0f, 0.375f }, (float[])Programs.Call(typeof(Program), "ToMonoFloat", pcm, pcm.Length, WaveFormatEncoding.Pcm, 16, 2));
        var ieee = new[] { 0.5f, 0.25f, -1f, 0f }.SelectMany(BitConverter.GetBytes).ToArray();
        // Float pairs (0.5, 0.25) and (-1, 0) average to 0.375 and -0.5.
        Assert.Equal(new[] { 0.375f, -0.5f }, (float[])Programs.Call(typeof(Program), "ToMonoFloat", ieee, ieee.Length, WaveFormatEncoding.IeeeFloat, 32, 2));
        // 24-bit PCM gives an empty array.
        Assert.Empty((float[])Programs.Call(typeof(Program), "ToMonoFloat", pcm, pcm.Length, WaveFormatEncoding.Pcm, 24, 1));
    }

    [Fact]
    public void AnUnknownModeExits2()
    {
        Assert.Equal(2, Programs.Run("voice-loopback", "--bogus").Code);
        Assert.Equal(2, Programs.Run("voice-loopback", "").Code);
    }
}
