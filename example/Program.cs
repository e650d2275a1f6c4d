/*
 * Builds a Blu-ray folder from the command line. It reads the menu type, disc title, output folder
 * and temp folder, then opens each video file as a source and adds it to BDMenu as a title. Each
 * title gets the menu's own video format and one shared AC-3 audio format. Save then runs, and the
 * program polls progress once a second until it turns negative, then reports the final state.
 */
using System;
using System.IO;
using System.Threading;
using BDStructure;
using BDWriter;
using FMMediaFormatsLib;
using FMMediaSourceLib;

namespace BDWriterExample
{
    /// <summary>
    /// Builds a Blu-ray folder from video files, as a caller of BDMenu does.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: BDWriterExample <none|text|motion> <disc title> <output folder> <temp folder> <video file>...");
                return 2;
            }
            // Parsing ignores case, so "text" maps to BD_MENU_TEXT.
            BDMenuType menuType = (BDMenuType)Enum.Parse(typeof(BDMenuType), "BD_MENU_" + args[0], true);
            BDMenu menu = new BDMenu();
            menu.DiskTitle = args[1];
            // Full paths: Mono's MONO_IOMAP maps a relative path with '\' to one folder name.
            menu.OutputDirectory = Path.GetFullPath(args[2]);
            menu.TempDirectory = Path.GetFullPath(args[3]);

            // Each title: H.264 video as the menu's, and AC-3 audio.
            FormatCodecAudio audio = new FormatCodecAudio();
            audio.CodecBSTR = "ac3";
            audio.Bitrate = 192000;
            audio.SampleRate = 48000;
            audio.Channels = 2;
            for (int i = 4; i < args.Length; i++)
            {
                MediaSourceStreams source = new MediaSourceStreams();
                if (source.Open(args[i]) != 0)
                {
                    Console.WriteLine("can not open " + args[i]);
                    return 1;
                }
                menu.AddSource(source, Path.GetFileNameWithoutExtension(args[i]));
                // MovieCount - 1 is the index of the title just added.
                menu.SetTrackFormat(menu.MovieCount - 1, Constants.TYPE_VIDEO, menu.MenuFormatCodecVideo);
                menu.SetTrackFormat(menu.MovieCount - 1, Constants.TYPE_AUDIO, audio);
            }

            BDState state = menu.Save(menuType);
            if (state == BDState.FM_OK)
            {
                // Starting at 0 prints one line before the first poll. A negative value ends the
                // wait, and getError then holds the result.
                for (int progress = 0; progress >= 0; progress = menu.GetProgress())
                {
                    Console.WriteLine("progress: {0}%", progress);
                    Thread.Sleep(1000);
                }
                state = menu.getError();
            }
            Console.WriteLine(state);
            // Exit code 0 means success, 1 a failed save or open, and 2 a usage error.
            return state == BDState.FM_OK ? 0 : 1;
        }
    }
}
