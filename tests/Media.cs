using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BDStructure;
using FMMediaFormatsLib;
using FMMediaSourceLib;
using Xunit;

namespace BDWriter.Tests
{
    /// <summary>
    /// Clips made with ffmpeg, and BDMenu runs over them, in a folder of this test run.
    /// </summary>
    static class Media
    {
        public static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bdwriter" + Process.GetCurrentProcess().Id)).FullName;
        private static readonly object s_lock = new object();

        /// <summary>
        /// An MPEG-TS test picture with a tone, H.264 and AC-3, made once per name.
        /// </summary>
        public static string Clip(string name, int seconds, string options = "")
        {
            string path = Path.Combine(Root, name + ".ts");
            lock (s_lock)
                if (!File.Exists(path))
                    Run("ffmpeg", string.Format("-v error -f lavfi -i testsrc=s=320x240:r=25:d={0} -f lavfi -i sine=d={0} -c:v libx264 {1} -c:a ac3 {2}", seconds, options, path));
            return path;
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// A menu writing into Root/name, whose titles are the clips with H.264 and AC-3 tracks.
        /// </summary>
        public static BDMenu Menu(string name, params string[] clips)
        {
            BDMenu menu = new BDMenu();
            menu.DiskTitle = "Test Disc";
            menu.OutputDirectory = Path.Combine(Root, name);
            menu.TempDirectory = Path.Combine(Root, name + "_temp");
            FormatCodecAudio audio = new FormatCodecAudio();
            audio.CodecBSTR = "ac3";
            audio.Bitrate = 192000;
            audio.SampleRate = 48000;
            audio.Channels = 2;
            foreach (string clip in clips)
            {
                MediaSourceStreams source = new MediaSourceStreams();
                Assert.Equal(0, source.Open(clip));
                menu.AddSource(source, Path.GetFileNameWithoutExtension(clip));
                menu.SetTrackFormat(menu.MovieCount - 1, Constants.TYPE_VIDEO, menu.MenuFormatCodecVideo);
                menu.SetTrackFormat(menu.MovieCount - 1, Constants.TYPE_AUDIO, audio);
            }
            return menu;
        }

        /// <summary>
        /// Polls the progress every 50 ms until done says so; returns every value read.
        /// </summary>
        public static List<int> Wait(BDMenu menu, Func<int, bool> done)
        {
            List<int> progress = new List<int>();
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Assert.True(watch.Elapsed.TotalMinutes < 3, "the run did not end");
                Thread.Sleep(50);
                progress.Add(menu.GetProgress());
            } while (!done(progress[progress.Count - 1]));
            return progress;
        }

        /// <summary>
        /// Saves and waits until the run has ended.
        /// </summary>
        public static void Save(BDMenu menu, BDMenuType type)
        {
            Assert.Equal(BDState.FM_OK, menu.Save(type));
            Wait(menu, progress => progress < 0);
            Assert.Equal(BDState.FM_OK, menu.getError());
        }
    }
}
