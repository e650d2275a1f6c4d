/*
 * Runs BDStructureManager on single clips and checks the disc structures it writes. The entry
 * point map is compared with the key frames ffprobe reports, and chapter marks are read straight
 * from the playlist bytes. Process starts a run and waits for it to end, and Read decodes the
 * playlist's big-endian fields.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BDStructure;
using Xunit;

namespace BDWriter.Tests
{
    public class BDStructureTests
    {
        private static BDStructureManager Process(string file, string chapterMinutes, uint seconds, string output)
        {
            // Constructing the manager starts the run. Polling stops once getProgress turns
            // negative, with no time limit, and the manager is returned for getError and
            // m_a_entryPoints.
            BDStructureManager manager = new BDStructureManager(file, chapterMinutes, 0, output, 25, seconds);
            while (manager.getProgress() >= 0)
                Thread.Sleep(50);
            return manager;
        }

        private static int Read(byte[] data, int offset, int size)
        {
            int value = 0;
            for (int i = 0; i < size; i++)
                value = value << 8 | data[offset + i];
            return value;
        }

        [Fact]
        public void EpMapHoldsEveryKeyFrameAndItsPacket()
        {
            // A key frame every 10 frames at 25 fps over 4 s (100 frames) gives 10 key frames.
            string clip = Media.Clip("gop10", 4, "-g 10");
            BDStructureManager manager = Process(clip, "0", 4, Path.Combine(Media.Root, "ep"));
            Assert.Equal(BDState.FM_OK, manager.getError());
            // PTS and position of each key frame, as ffprobe reads them
            string[] keys = Media.Run("ffprobe", "-v error -select_streams v -show_entries packet=pts,pos,flags -of csv=p=0 " + clip)
                .Split('\n').Where(line => line.Contains(",K")).Select(line => line.Split(','))
                .Select(fields => fields[0] + "/" + long.Parse(fields[1]) / 188).ToArray();
            Assert.Equal(10, keys.Length);
            Assert.Equal(keys, manager.m_a_entryPoints.Select(ep => ep.PTS + "/" + ep.SPN));
        }

        [Theory]
        [InlineData("1", 150, 3)]
        [InlineData("0", 150, 1)]
        public void ChapterMarksStartAndFollowThePeriod(string chapterMinutes, uint seconds, int marks)
        {
            string output = Path.Combine(Media.Root, "marks" + chapterMinutes);
            // Marks follow the seconds argument, not the 3 s clip. With 150 s and a one-minute
            // period, marks fall at 0, 60 and 120 s, giving three; period 0 leaves only the start
            // mark.
            Assert.Equal(BDState.FM_OK, Process(Media.Clip("short1", 3), chapterMinutes, seconds, output).getError());
            byte[] playlist = File.ReadAllBytes(Path.Combine(output, "BDMV", "PLAYLIST", "00000.mpls"));
            // The 4 bytes at offset 12 give the start of the mark section. The mark count is 2
            // bytes at +4 and mark times sit at +10 and +24, 14 bytes apart.
            int start = Read(playlist, 12, 4);
            Assert.Equal(marks, Read(playlist, start + 4, 2));
            // The first mark is at the play item's IN time, the next one a period (in 45 kHz) later
            Assert.Equal(Read(playlist, 58 + 4 + 6 + 2 + 9 + 3, 4), Read(playlist, start + 10, 4));
            if (marks > 1)
                Assert.Equal(60 * 45000, Read(playlist, start + 24, 4) - Read(playlist, start + 10, 4));
        }

        [Fact]
        public void MissingInputIsAnOpenError()
        {
            // A missing input does not throw from the constructor; the run ends and the error is
            // reported through getError.
            Assert.Equal(BDState.CAN_NOT_OPEN_FILE, Process(Path.Combine(Media.Root, "missing.ts"), "0", 1, Path.Combine(Media.Root, "missing")).getError());
        }
    }
}
