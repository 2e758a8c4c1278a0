/*
 * Each public static method turns its arguments into an ffmpeg command line and runs ffmpeg.exe
 * from the application's base directory as a child process. It waits for the process and reports
 * success as exit code zero. Every method first removes the output file with DeletePath. It then
 * passes each string argument through Escape, which strips double quotes, before wrapping it in
 * quotes, so a value cannot end its quoted argument early. Standard error is redirected and
 * drained asynchronously so ffmpeg does not stall on a full pipe while WaitForExit blocks. The
 * drained lines are not kept, since no ErrorDataReceived handler is attached.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace FfmpegSdk
{
    public class FFmpegUtil
    {
        private Process myProcess;//進程
        private TaskCompletionSource<bool> eventHandled;
        /// <summary>
        /// Resolved once to ffmpeg.exe in the application's base directory, so the methods do not
        /// depend on PATH or the current working directory.
        /// </summary>
        private static string ffmpegPath = AppDomain.CurrentDomain.BaseDirectory + @"ffmpeg.exe";

        /// <summary>
        /// Writes a marker line to both the console and the Trace listeners.
        /// </summary>
        public static void test()
        {
            System.Console.WriteLine("---------------test");
            Trace.WriteLine("---------------test");
        }

        #region 裁剪音乐

        /// <summary>
        /// start_time and end_time follow the -i, so they act as output options, and -to is an end
        /// position rather than a length. For example, "00:00:05" and "00:00:10" keep five seconds
        /// of audio.
        /// </summary>
        public static bool CutAudio(string inputFile, string outputFile, string start_time, string end_time)
        {
            // Removed first because this command has no -y, so an existing output file would make
            // ffmpeg ask before overwriting it.
            DeletePath(outputFile);
            var param = "-i \"" + Escape(inputFile) +
                      "\" -ss \"" + Escape(start_time) + "\" -to \"" + Escape(end_time) + "\" \"" + Escape(outputFile) + "\" ";
            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            // Reading stderr keeps ffmpeg's progress output from filling the redirected pipe.
            // Without it, WaitForExit could wait forever.
            p.BeginErrorReadLine();
            p.WaitForExit();
            // A nonzero exit code is the only failure signal. Stderr text is not inspected.
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                // Every method pauses half a second before reporting failure.
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 裁剪拼接

        /// <summary>
        /// Builds input 1, then second seconds of silence, then input 2, audio only. The middle
        /// input is generated by the lavfi aevalsrc source with a constant value of 0. For example,
        /// second "1.5" puts 1.5 seconds of silence between the two files.
        /// </summary>
        public static bool Splicing(string inputFile1, string inputFile2, string outputFile, string second)
        {
            DeletePath(outputFile);
            var param = "-i \"" + Escape(inputFile1) + "\" -f lavfi -i " +
                       "\"aevalsrc=0:d=" + Escape(second) + "\" -i \"" + Escape(inputFile2) +
                       "\" -filter_complex \"[0:a][1:a][2:a]concat=n=3:v=0:a=1[aout]\"" +
                       " -map \"[aout]\" \"" + Escape(outputFile) + "\"";
            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 格式转换

        /// <summary>
        /// Re-encodes with the given sample rate, bitrate and channel count. "k" is appended to the
        /// bitrate, so arguments "44100", "128" and "2" produce 44.1 kHz, 128k and stereo.
        /// </summary>
        public static bool Extract(string inputFilePath_, string outputFilePath_, string sampleRate_, string bitRate_,
            string channels_)
        {
            DeletePath(outputFilePath_);
            var param = "-i \"" + Escape(inputFilePath_)
                               + "\" -ar \"" + Escape(sampleRate_) + "\" -b:a \""
                               + Escape(bitRate_) + "k\" -ac \"" + Escape(channels_)
                               + "\" \"" + Escape(outputFilePath_) + "\"";

            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 音量

        /// <summary>
        /// volume_ goes straight into ffmpeg's volume filter. "0.5" halves the amplitude and "2"
        /// doubles it.
        /// </summary>
        public static bool Volume(string inputFilePath_, string outputFilePath_, string volume_)
        {
            DeletePath(outputFilePath_);
            var param = "-i \"" + Escape(inputFilePath_) + "\" -af \"volume=" + Escape(volume_) +
                       "\" \"" + Escape(outputFilePath_) + "\"";

            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 格式转换

        /// <summary>
        /// No codec or format options are given, so ffmpeg picks them from the output file's
        /// extension.
        /// </summary>
        public static bool Format(string inputFilePath_, string outputFilePath_)
        {
            DeletePath(outputFilePath_);
            var param = "-i \"" + Escape(inputFilePath_)
                               + "\" \"" + Escape(outputFilePath_) + "\"";
            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 增加bgms

        //ffmpeg -i target.mp3 -vn -i bgm.mp3  -vn -y  -filter_complex [0:a]volume=0.1[d0];[d0]aloop=loop=-1:size=2e+09[aconcat];[aconcat]atrim=00:00:17.9[acut];[1]adelay=1000|1000,volume=2[del1];[acut][del1]amix=2:duration=longest out.mp3
        public static bool AddBgm(string inputFilePath_, string inputBackgroundPath_, string outputFilePath_,
            string audioVolum_, string bgmVolum_, int delay_, int duration_)
        {
            DeletePath(outputFilePath_);
            // delay_ is in seconds and adelay takes milliseconds. A delay_ of 2 gives
            // adelay=2000|2000, which delays the first two channels of the speech input.
            var delay = delay_ * 1000; //延時多長時間 毫秒
            // Input 0 is the background music and input 1 is the speech, the reverse of the
            // parameter order. The music is looped without end by aloop=-1 and then cut by atrim
            // to "00:{duration_}", so 17 gives "00:17", which is 17 seconds. amix with
            // duration=longest lets the delayed speech run past the trimmed music.
            var param =
                $@"-i  ""{Escape(inputBackgroundPath_)}"" -vn -i  ""{Escape(inputFilePath_)}""  -vn -y  -filter_complex ""[0:a]volume={Escape(bgmVolum_)}[d0];[d0]aloop=loop=-1:size=2e+09[aconcat];[aconcat]atrim=00:{duration_}[acut];[1]adelay={delay}|{delay},volume={Escape(audioVolum_)}[del1];[acut][del1]amix=2:duration=longest""  ""{Escape(outputFilePath_)}""";
            using Process p = new Process();
            // This command also passes -y, so it would overwrite even if DeletePath failed to
            // remove the file.
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 抽取音频

        //有声视频书，提取音频
        public static bool ExtractAudio(string inputFilePath_, string outputFilePath_)
        {
            // -vn drops the video stream, and libmp3lame always encodes MP3 whatever extension
            // outputFilePath_ has.
            DeletePath(outputFilePath_);
            var param = "-i \"" + Escape(inputFilePath_) + "\" -vn" + " -acodec libmp3lame " + "\"" + Escape(outputFilePath_) + "\"";
            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 縮短音頻文件

        //ffmpeg -i input_far_end_speak_nearend_silence.wav  -af silenceremove=stop_periods=-1:stop_duration=1:stop_threshold=-55dB output.wav
        public static bool Shorten(string inputFilePath_, string outputFilePath_, int pause_)
        {
            DeletePath(outputFilePath_);
            // pause_ is in milliseconds. The invariant culture keeps the decimal point a period in
            // every locale, so 800 becomes "0.8" and never "0,8".
            var max_inter = (pause_ * 0.001).ToString(CultureInfo.InvariantCulture);
            // stop_periods=-1 applies removal throughout the file, not just at its end. Stretches
            // below -55dB longer than max_inter seconds are cut down.
            var param = " -i \"" + Escape(inputFilePath_) + "\" -af silenceremove=stop_periods=-1:stop_duration=" + max_inter +
                        ":stop_threshold=-55dB \"" + Escape(outputFilePath_) + "\" ";

            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region 修改MD5

        public static bool Md5(string inputFilePath_, string outputFilePath_)
        {
            DeletePath(outputFilePath_);
            // A random GUID with its hyphens removed, giving 32 hex digits. It is a random value,
            // not a digest of the file, and it is stored as a metadata tag named md5, so each run
            // writes different tag bytes into the output.
            var md5 = Guid.NewGuid().ToString().Replace("-", "");
            var param = "-i \"" + Escape(inputFilePath_)
                               + "\" -metadata md5=" + md5 + " \"" + Escape(outputFilePath_) + "\"";
            using Process p = new Process();
            p.StartInfo.FileName = ffmpegPath;
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                return true;
            }
            else
            {
                Thread.Sleep(500);
                return false;
            }
        }

        #endregion

        #region Helper

        /// <summary>
        /// Any exception, such as a locked file or an invalid path, is swallowed. In that case the
        /// file stays in place, and the ffmpeg call that follows meets it.
        /// </summary>
        public static void DeletePath(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null is returned unchanged. Only double quotes are removed, so a"b becomes ab, and no
        /// other character is altered.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? value : value.Replace("\"", "");
        }

        #endregion
    }
}
