/*
 * Exercises FFmpegUtil against real ffmpeg and ffprobe runs. Each test builds inputs with Make or
 * Tone in a temporary folder, calls the method under test and then checks the result through
 * Probe, Duration, MeanVolume or Md5Of. All of these go through Run, which fails the test on a
 * nonzero exit. xUnit creates a new instance for each test, so each test gets its own folder, and
 * Dispose deletes it afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using FfmpegSdk;
using Xunit;

namespace FfmpegSdk.Tests;

// Inputs are made with ffmpeg's lavfi sources in a temporary folder; results are read with ffprobe.
public class FFmpegUtilTests : IDisposable
{
    /// <summary>
    /// Set per instance, so tests that reuse names such as "out.wav" still write to separate
    /// folders.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("ffmpegsdk").FullName;

    /// <summary>
    /// Deletes recursively, because the folder still holds the test's generated files.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private string PathOf(string name) => Path.Combine(dir, name);

    private static string Run(string program, string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full pipe on either side cannot stall the child process.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The failure message carries the command and its stderr, so a failing ffmpeg call shows
        // why it failed.
        Assert.True(p.ExitCode == 0, program + " " + arguments + "\n" + error.Result);
        // Both streams are returned because ffprobe reports on stdout, while volumedetect reports
        // on stderr.
        return output + error.Result;
    }

    // Makes a file from lavfi inputs, such as "-f lavfi -i sine=d=5".
    private string Make(string name, string inputs)
    {
        // "-y" overwrites existing files and "-v error" limits logging; the path is quoted so
        // folders with spaces still work.
        Run("ffmpeg", "-v error -y " + inputs + " \"" + PathOf(name) + "\"");
        return PathOf(name);
    }

    /// <summary>
    /// Invariant culture keeps a value such as 1.5 written as "1.5" for the lavfi source.
    /// </summary>
    private string Tone(string name, double seconds) => Make(name, "-f lavfi -i sine=d=" + seconds.ToString(CultureInfo.InvariantCulture));

    private static double Duration(string file) =>
        double.Parse(Probe(file, "format=duration"), CultureInfo.InvariantCulture);

    /// <summary>
    /// "csv=p=0" prints the entries comma-joined without a section prefix, giving strings such as
    /// "mp3,22050,1".
    /// </summary>
    private static string Probe(string file, string entries) =>
        Run("ffprobe", "-v error -show_entries " + entries + " -of csv=p=0 \"" + file + "\"").Trim();

    /// <summary>
    /// "-f null -" decodes and discards the output, so only volumedetect's "mean_volume: -20.1 dB"
    /// line is used, and the number is captured from it.
    /// </summary>
    private static double MeanVolume(string file) =>
        double.Parse(Regex.Match(Run("ffmpeg", "-i \"" + file + "\" -af volumedetect -f null -"),
            @"mean_volume: (\S+) dB").Groups[1].Value, CultureInfo.InvariantCulture);

    private static string Md5Of(string file) => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file)));

    [Fact]
    public void CutAudio_KeepsTheSpanBetweenStartAndEnd()
    {
        Assert.True(FFmpegUtil.CutAudio(Tone("in.wav", 5), PathOf("out.wav"), "1", "3"));
        // Keeping from 1 s to 3 s gives 3 − 1 = 2 s.
        Assert.Equal(2, Duration(PathOf("out.wav")), 0.1);
    }

    [Fact]
    public void Splicing_PutsSilenceBetweenTheClips()
    {
        Assert.True(FFmpegUtil.Splicing(Tone("a.wav", 1), Tone("b.wav", 1.5), PathOf("out.wav"), "2"));
        // 1 s clip, then 2 s of silence, then a 1.5 s clip: 1 + 2 + 1.5 = 4.5 s.
        Assert.Equal(4.5, Duration(PathOf("out.wav")), 0.1);
    }

    [Fact]
    public void Extract_SetsSampleRateAndChannels()
    {
        // Starts at 44100 Hz stereo, so both the rate and the channel count must change to pass.
        var input = Make("in.wav", "-f lavfi -i sine=d=1:sample_rate=44100 -ac 2");
        Assert.True(FFmpegUtil.Extract(input, PathOf("out.mp3"), "22050", "64", "1"));
        Assert.Equal("mp3,22050,1", Probe(PathOf("out.mp3"), "stream=codec_name,sample_rate,channels"));
    }

    [Fact]
    public void Volume_HalvesTheLevel()
    {
        var input = Tone("in.wav", 1);
        Assert.True(FFmpegUtil.Volume(input, PathOf("out.wav"), "0.5"));
        // A gain of 0.5 is 20·log10(0.5) ≈ −6 dB, checked within half a decibel.
        Assert.Equal(MeanVolume(input) - 6, MeanVolume(PathOf("out.wav")), 0.5);
    }

    [Fact]
    public void Format_TakesTheCodecFromTheExtension()
    {
        Assert.True(FFmpegUtil.Format(Tone("in.wav", 1), PathOf("out.ogg")));
        Assert.Equal("vorbis", Probe(PathOf("out.ogg"), "stream=codec_name"));
    }

    [Fact]
    public void AddBgm_LoopsTheMusicForTheDurationAndLetsLongSpeechRunPastIt()
    {
        var bgm = Tone("bgm.wav", 1);
        Assert.True(FFmpegUtil.AddBgm(Tone("short.wav", 2), bgm, PathOf("out.wav"), "1", "0.5", 1, 5));
        // Both calls expect a 5 s result, once from 2 s speech and once from 3 s speech, with a 1
        // s music clip.
        Assert.Equal(5, Duration(PathOf("out.wav")), 0.1);

        Assert.True(FFmpegUtil.AddBgm(Tone("long.wav", 3), bgm, PathOf("out.wav"), "1", "0.5", 2, 3));
        Assert.Equal(5, Duration(PathOf("out.wav")), 0.1);
    }

    [Fact]
    public void ExtractAudio_DropsTheVideo()
    {
        // The input has an mpeg4 video stream and a sine audio stream.
        var video = Make("in.mp4", "-f lavfi -i testsrc=d=1:size=64x48 -f lavfi -i sine=d=1 -c:v mpeg4");
        Assert.True(FFmpegUtil.ExtractAudio(video, PathOf("out.mp3")));
        // One probe line means the output holds only the audio stream.
        Assert.Equal("mp3,audio", Probe(PathOf("out.mp3"), "stream=codec_name,codec_type"));
    }

    [Fact]
    public void Shorten_RemovesLongPauses()
    {
        Assert.True(FFmpegUtil.Shorten(MakeToneSilenceTone(), PathOf("out.wav"), 500));
        // The input is 1 + 3 + 1 = 5 s, so about 2 s is left once the 3 s pause is removed; the
        // margin allows for leftover silence.
        Assert.Equal(2, Duration(PathOf("out.wav")), 0.2);
    }

    // Tone 1 s, silence 3 s, tone 1 s.
    private string MakeToneSilenceTone() =>
        Make("in.wav", "-f lavfi -i sine=d=1 -f lavfi -i anullsrc=r=44100:cl=mono:d=3 -f lavfi -i sine=d=1 " +
                       "-filter_complex concat=n=3:v=0:a=1");

    [Fact]
    public void Md5_ChangesTheHashOnEachCallOntoTheSameOutput()
    {
        var input = Tone("in.mp3", 2);
        var output = PathOf("out.mp3");
        Assert.True(FFmpegUtil.Md5(input, output));
        var first = Md5Of(output);
        Assert.True(FFmpegUtil.Md5(input, output));
        // Two runs on the same input and output must give different bytes, yet the duration stays
        // the same.
        Assert.NotEqual(first, Md5Of(output));
        Assert.Equal(Duration(input), Duration(output), 0.1);
    }

    [Fact]
    public void Test_WritesItsLine()
    {
        var console = Console.Out;
        var written = new StringWriter();
        Console.SetOut(written);
        try { FFmpegUtil.test(); }
        finally { Console.SetOut(console); }
        Assert.Contains("---------------test", written.ToString());
    }

    [Fact]
    public void Calls_ReturnFalseWhenFfmpegFails()
    {
        // An empty start value and a missing input are both expected to return false rather than
        // throw.
        Assert.False(FFmpegUtil.CutAudio(Tone("in.wav", 2), PathOf("out.wav"), "", "1"));
        Assert.False(FFmpegUtil.Format(PathOf("missing.wav"), PathOf("out.mp3")));
    }

    [Fact]
    public void Shorten_WritesTheSecondsWithADotUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture formats decimals with a comma, so this checks that the seconds are still
        // written with a dot.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.True(FFmpegUtil.Shorten(MakeToneSilenceTone(), PathOf("out.wav"), 500)); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(2, Duration(PathOf("out.wav")), 0.2);
    }

    [Fact]
    public void Values_HaveDoubleQuotesStripped()
    {
        // A stray trailing double quote must not make the call fail.
        Assert.True(FFmpegUtil.Volume(Tone("in.wav", 1), PathOf("out.wav"), "0.5\""));
    }
}
