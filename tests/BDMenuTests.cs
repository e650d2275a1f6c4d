/*
 * Exercises BDMenu from its title list to full disc writes, checking results on disk with ffprobe,
 * bd_list_titles and byte comparisons. Most tests build a menu with Media.Menu, call Save, which
 * returns FM_OK before the work is done, and then poll GetProgress through Media.Wait until it
 * turns negative, which marks the end of a run. getError is read only after that point. Pause,
 * resume and cancel are judged by the sequence of polled progress values, and each test writes
 * under its own folder name in Media.Root.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BDStructure;
using FMMediaSourceLib;
using Xunit;

namespace BDWriter.Tests
{
    public class BDMenuTests
    {
        [Fact]
        public void TitleListKeepsCaptionsAndFormats()
        {
            BDMenu menu = new BDMenu();
            Assert.Equal(BDState.FM_OK, menu.AddSource(new MediaSourceStreams(), "first"));
            menu.AddSource(new MediaSourceStreams(), "second");
            // Indices are zero based, so with two titles index 2 is past the end: setting its
            // caption fails and reading it gives an empty string.
            Assert.Equal(2, menu.MovieCount);
            Assert.Equal(BDState.FM_OK, menu.SetMovieCaption(1, "renamed"));
            Assert.Equal(BDState.FM_ERROR, menu.SetMovieCaption(2, "past the end"));
            Assert.Equal("", menu.GetMovieCaption(2));
            // Formats are stored per title under the combined type|index key, here the second
            // audio track of title 1. Reading TYPE_AUDIO alone (index 0) on the same title, or the
            // same key on title 2, gives null.
            Assert.Equal(BDState.FM_OK, menu.SetTrackFormat(1, Constants.TYPE_AUDIO | 1, menu.MenuFormatCodecVideo));
            Assert.Null(menu.GetTrackFormat(1, Constants.TYPE_AUDIO));
            Assert.Null(menu.GetTrackFormat(2, Constants.TYPE_AUDIO | 1));
            // Removing title 0 shifts the renamed title and its stored format down to index 0, so
            // only index 0 is left and removing index 1 fails.
            Assert.Equal(BDState.FM_OK, menu.MovieRemoveAt(0));
            Assert.Equal(BDState.FM_ERROR, menu.MovieRemoveAt(1));
            Assert.Equal("renamed", menu.GetMovieCaption(0));
            Assert.Same(menu.MenuFormatCodecVideo, menu.GetTrackFormat(0, Constants.TYPE_AUDIO | 1));
        }

        [Fact]
        public void SaveRefusesMissingFoldersAndTitles()
        {
            BDMenu menu = new BDMenu();
            menu.DiskTitle = "Test Disc";
            menu.OutputDirectory = Path.Combine(Media.Root, "refused");
            // Without a temp folder Save fails with FM_ERROR_PATH. Once one is set but no titles
            // exist, it gives INPUT_PARAMS_ERROR, and since no run started progress stays at -1.
            Assert.Equal(BDState.FM_ERROR_PATH, menu.Save(BDMenuType.BD_MENU_NONE));
            menu.TempDirectory = menu.OutputDirectory;
            Assert.Equal(BDState.INPUT_PARAMS_ERROR, menu.Save(BDMenuType.BD_MENU_NONE));
            Assert.Equal(-1, menu.GetProgress());
        }

        [Fact]
        public void ProgressRisesHoldsWhilePausedAndEnds()
        {
            // Two 10 s clips make the run long enough to pause partway through.
            BDMenu menu = Media.Menu("steer", Media.Clip("long1", 10), Media.Clip("long2", 10));
            Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_NONE));
            List<int> progress = Media.Wait(menu, p => p >= 10);
            menu.Pause();
            // The first sleep lets progress lines already on their way arrive, so the held value
            // is taken only after it has settled. It must then stay the same 1.5 s later.
            Thread.Sleep(1000);
            int held = menu.GetProgress();
            Thread.Sleep(1500);
            Assert.Equal(held, menu.GetProgress());
            menu.Resume();
            progress.AddRange(Media.Wait(menu, p => p < 0));
            // The last value read is the -1 end marker. Dropping it leaves values that must never
            // fall and must finish between 90 and 100.
            progress.RemoveAt(progress.Count - 1);
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.InRange(progress.Last(), 90, 100);
            Assert.Equal(BDState.FM_OK, menu.getError());
        }

        [Fact]
        public void CancelEndsTheRunEarly()
        {
            BDMenu menu = Media.Menu("cancel", Media.Clip("long1", 10), Media.Clip("long2", 10));
            Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_NONE));
            Media.Wait(menu, p => p != 0);
            menu.Cancel();
            // With two equal titles each covers half of the progress range. A cancel during the
            // first title therefore keeps every reading under 50 and leaves no stream file for it.
            Assert.InRange(Media.Wait(menu, p => p < 0).Max(), 0, 49);
            Assert.False(File.Exists(Path.Combine(menu.OutputDirectory, "BDMV", "STREAM", "00000.m2ts")));

            // Cancelled at the second title: the disc files are not written.
            menu = Media.Menu("cancel2", Media.Clip("long1", 10), Media.Clip("long2", 10));
            Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_NONE));
            Media.Wait(menu, p => p > 50);
            menu.Cancel();
            Media.Wait(menu, p => p < 0);
            // Past 50 the first title is done, so its stream exists even though the run was
            // cancelled.
            Assert.True(File.Exists(Path.Combine(menu.OutputDirectory, "BDMV", "STREAM", "00000.m2ts")));
            Assert.False(File.Exists(Path.Combine(menu.OutputDirectory, "BDMV", "index.bdmv")));
        }

        [Fact]
        public void FailedConversionIsReported()
        {
            BDMenu menu = Media.Menu("failed", Media.Clip("short1", 3));
            // Media.Menu gives every title the menu's video format, so an unknown encoder name
            // makes the title conversion fail. Save still returns FM_OK, and the failure shows
            // only in getError once the run has ended.
            menu.MenuFormatCodecVideo.CodecBSTR = "no_such_encoder";
            Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_NONE));
            Media.Wait(menu, p => p < 0);
            Assert.Equal(BDState.CAN_NOT_OPEN_FILE, menu.getError());

            // A frame rate of 0 throws in the worker: the run still ends, with an error.
            menu = Media.Menu("fault", Media.Clip("short1", 3));
            menu.MenuFormatCodecVideo.TimeBaseNum = 0;
            Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_NONE));
            Media.Wait(menu, p => p < 0);
            Assert.Equal(BDState.FM_ERROR, menu.getError());
        }

        [Fact]
        public void NoMenuDiscHoldsEveryTitleAndTheDiscFiles()
        {
            BDMenu menu = Media.Menu("none", Media.Clip("short1", 3), Media.Clip("short2", 3));
            Media.Save(menu, BDMenuType.BD_MENU_NONE);
            string bdmv = Path.Combine(menu.OutputDirectory, "BDMV");
            // Each of the two titles gets a stream, a clip info and a playlist file, numbered from
            // 00000.
            foreach (string file in new[] { "STREAM/00000.m2ts", "STREAM/00001.m2ts", "CLIPINF/00000.clpi", "CLIPINF/00001.clpi", "PLAYLIST/00000.mpls", "PLAYLIST/00001.mpls" })
                Assert.True(File.Exists(Path.Combine(bdmv, file)), file);
            // As a player reads the disc
            Assert.Equal(2, Regex.Matches(Media.Run("bd_list_titles", "-a " + menu.OutputDirectory), "duration: 00:00:03 chapters:   1 .* V:1 A:1 ").Count);
            // The fixed disc files must match, byte for byte, the copies embedded in BDMenu's
            // assembly under these resource names.
            ResourceManager resources = new ResourceManager("AlroTra.Properties.Resources", typeof(BDMenu).Assembly);
            Assert.Equal((byte[])resources.GetObject("index"), File.ReadAllBytes(Path.Combine(bdmv, "BACKUP", "index.bdmv")));
            Assert.Equal((byte[])resources.GetObject("_000001"), File.ReadAllBytes(Path.Combine(bdmv, "JAR", "00000.jar")));
            Assert.Equal((byte[])resources.GetObject("app_discroot"), File.ReadAllBytes(Path.Combine(menu.OutputDirectory, "CERTIFICATE", "BACKUP", "app.discroot.crt")));
        }

        [Fact]
        public void TextMenuWritesPicturesAndInfoFile()
        {
            BDMenu menu = Media.Menu("text", Media.Clip("short1", 3));
            menu.SetMovieCaption(0, "Only title");
            menu.ReturnToMenuAfterTitle = 1;
            Media.Save(menu, BDMenuType.BD_MENU_TEXT);
            string jar = Path.Combine(menu.OutputDirectory, "BDMV", "JAR");
            Assert.Equal(new[] { "disk_name_0.png", "menu_0.png" }, Directory.GetFiles(Path.Combine(jar, "images")).Select(Path.GetFileName).OrderBy(name => name));
            // The info file is read as UTF-16. Between its tag lines are the disc title, the
            // caption and the 3 s title duration as 00:00:03.
            Assert.Equal("1\ntag\n1\ntag\nTest Disc\ntag\nOnly title\ntag\n00:00:03\ntag\ntrue\nfalse\ntag\n15000000",
                File.ReadAllText(Path.Combine(jar, "data"), Encoding.Unicode));
            // The menu takes output index 0
            Assert.True(File.Exists(Path.Combine(menu.OutputDirectory, "BDMV", "STREAM", "00001.m2ts")));
        }

        [Fact]
        public void MotionMenuPageComesFirst()
        {
            BDMenu menu = Media.Menu("motion", Media.Clip("short1", 3), Media.Clip("short2", 3));
            // 2000000 gives a stream of 2.000000 s, so the value counts microseconds.
            menu.MenuDuration = 2000000;
            Media.Save(menu, BDMenuType.BD_MENU_MOTION);
            string stream = Path.Combine(menu.OutputDirectory, "BDMV", "STREAM");
            // The motion menu is stream 00000, H.264 at 1920 wide followed by an AC-3 track, so
            // the two titles become 00001 and 00002.
            Assert.StartsWith("h264,1920,2.000000\nac3,", Media.Run("ffprobe", "-v error -show_entries stream=codec_name,width,duration -of csv=p=0 " + Path.Combine(stream, "00000.m2ts")));
            Assert.True(File.Exists(Path.Combine(stream, "00002.m2ts")));
        }

        [Fact]
        public void NineTitlesMakeTwoTextPages()
        {
            string path = Path.Combine(Media.Root, "pages");
            string[] nine = Enumerable.Range(1, 9).Select(i => "Title " + i).ToArray();
            List<Bitmap> titles = null;
            List<Bitmap> durations = null;
            Assert.True(BitmapManager.createBitmap(path, nine, ref titles, Constants.ImageType.TITLE_MENU, Constants.ManipulationMode.GET));
            Assert.True(BitmapManager.createBitmap(path, nine, ref durations, Constants.ImageType.DURATION, Constants.ManipulationMode.GET));
            Assert.True(BitmapManager.createFullBitmap(path, titles, durations, false));
            // Nine titles do not fit on one page, so a second menu picture is written.
            Assert.Equal(new[] { "menu_0.png", "menu_1.png" }, Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(name => name));
        }
    }
}
