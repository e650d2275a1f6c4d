// Stand-in for the outside FMMediaSourceLib media library, which can't be had. Each source
// describes its tracks as ffmpeg inputs and filters; FMVideoConverterLib.VideoConverter runs them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FMMediaSourceLib
{
    public enum FM_ACCELERATION
    {
        FM_ACCEL_NONE
    }

    public interface IMediaSource
    {
        /// <summary>
        /// Non-zero when the source has track number of type.
        /// </summary>
        int GetTrackEnabled(int type, int number);
    }

    public interface IMediaSourceStreams : IMediaSource
    {
        /// <summary>
        /// Length of the opened file in microseconds.
        /// </summary>
        long Duration { get; }
        /// <summary>
        /// Length in microseconds that the source is made to last.
        /// </summary>
        long DurationOriginal { get; set; }
        FM_ACCELERATION Acceleration { get; set; }
        void ReleaseInternalData();
    }

    public interface IMediaSourceLoop : IMediaSourceStreams
    {
        void SetSource(IMediaSourceStreams source);
    }

    public interface IMediaSourceAudioSilence : IMediaSourceStreams
    {
    }

    public interface IMediaSourceSyncReader : IMediaSource
    {
        void AddTrack(int type, int number, IMediaSource source, int sourceTrack);
    }

    public interface IMediaSourceMultiview : IMediaSource
    {
        void SetSource(MediaSource background, int track);
        /// <summary>
        /// Scales the video track of source into the cell x, y, width, height. The four options
        /// after it are not used by this stand-in.
        /// </summary>
        void AddView(IMediaSourceStreams source, int track, int x, int y, int width, int height,
            int option1, int option2, int option3, int option4);
        void SetDeleteInterval(IDeleteInterval interval);
        void Close();
    }

    public interface IDeleteInterval
    {
        void AddInterval(long start, long end);
    }

    /// <summary>
    /// The ffmpeg inputs and filters of one conversion.
    /// </summary>
    internal class FilterGraph
    {
        internal StringBuilder m_s_inputs = new StringBuilder();
        internal List<string> m_a_filters = new List<string>();
        // Files written for the conversion, deleted when it is closed
        internal List<string> m_a_files = new List<string>();
        private List<MediaSource> m_a_sources = new List<MediaSource>();
        private string m_s_tempPath;

        internal FilterGraph(string tempPath)
        {
            m_s_tempPath = tempPath;
        }

        /// <summary>
        /// Writes text to a new file in the temporary folder and returns its path.
        /// </summary>
        internal string TempFile(string text)
        {
            string path = Path.Combine(m_s_tempPath, "input" + m_a_files.Count + ".ffconcat");
            File.WriteAllText(path, text);
            m_a_files.Add(path);
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// The input index of source; its arguments are added the first time only.
        /// </summary>
        internal int Input(MediaSource source, string arguments)
        {
            int index = m_a_sources.IndexOf(source);
            if (index < 0)
            {
                index = m_a_sources.Count;
                m_a_sources.Add(source);
                m_s_inputs.Append(arguments).Append(' ');
            }
            return index;
        }

        /// <summary>
        /// Adds a filter on the given pads and returns the label of its output.
        /// </summary>
        internal string Filter(string pads, string filter)
        {
            string label = "[f" + m_a_filters.Count + "]";
            m_a_filters.Add(pads + filter + label);
            return label;
        }
    }

    public abstract class MediaSource : IMediaSource
    {
        internal const int TYPE_VIDEO = 0x10;
        internal const int TYPE_AUDIO = 0x20;

        public abstract int GetTrackEnabled(int type, int number);

        /// <summary>
        /// The pad of the track number of type in graph.
        /// </summary>
        internal abstract string Track(FilterGraph graph, int type, int number);

        /// <summary>
        /// Length of what the source plays, in microseconds.
        /// </summary>
        internal abstract long Length { get; }

        internal static string Seconds(long microseconds)
        {
            return (microseconds / 1e6).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A media file, probed with ffprobe.
    /// </summary>
    public class MediaSourceStreams : MediaSource, IMediaSourceStreams
    {
        internal string m_s_path;
        internal int m_i_videoTracks;
        internal int m_i_audioTracks;
        private long m_i_duration;

        public long Duration { get { return m_i_duration; } }
        public long DurationOriginal { get; set; }
        public FM_ACCELERATION Acceleration { get; set; }

        /// <summary>
        /// Nothing is kept between conversions.
        /// </summary>
        public void ReleaseInternalData()
        {
        }

        /// <summary>
        /// Returns 0 when the file opens, else non-zero.
        /// </summary>
        public int Open(string path)
        {
            m_s_path = path.Replace('\\', '/');
            ProcessStartInfo info = new ProcessStartInfo("ffprobe",
                "-v error -show_entries format=duration:stream=codec_type -of default=nw=1 \"" + m_s_path + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string[] lines = process.StandardOutput.ReadToEnd().Split('\n');
                process.WaitForExit();
                if (process.ExitCode != 0)
                    return 1;
                m_i_videoTracks = lines.Count(line => line == "codec_type=video");
                m_i_audioTracks = lines.Count(line => line == "codec_type=audio");
                double seconds = 0;
                foreach (string line in lines.Where(line => line.StartsWith("duration=")))
                    double.TryParse(line.Substring(9), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                DurationOriginal = m_i_duration = (long)(seconds * 1000000);
            }
            return 0;
        }

        public override int GetTrackEnabled(int type, int number)
        {
            return number < (type == TYPE_VIDEO ? m_i_videoTracks : type == TYPE_AUDIO ? m_i_audioTracks : 0) ? 1 : 0;
        }

        /// <summary>
        /// ffmpeg's options for reading the input.
        /// </summary>
        internal virtual string Options { get { return ""; } }

        internal override string Track(FilterGraph graph, int type, int number)
        {
            int input = graph.Input(this, Options + " -i \"" + m_s_path + "\"");
            return "[" + input + (type == TYPE_VIDEO ? ":v:" : ":a:") + number + "]";
        }

        internal override long Length { get { return DurationOriginal; } }
    }

    /// <summary>
    /// Plays its source over and over up to DurationOriginal.
    /// </summary>
    public class MediaSourceLoop : MediaSourceStreams, IMediaSourceLoop
    {
        private MediaSourceStreams m_p_source;

        public void SetSource(IMediaSourceStreams source)
        {
            m_p_source = (MediaSourceStreams)source;
        }

        internal override string Options { get { return "-f concat -safe 0 -t " + Seconds(DurationOriginal); } }

        /// <summary>
        /// ffmpeg's own input loop stalls on MPEG-TS video, so the concat demuxer reads the file as
        /// often as DurationOriginal needs.
        /// </summary>
        internal override string Track(FilterGraph graph, int type, int number)
        {
            string file = "file '" + Path.GetFullPath(m_p_source.m_s_path) + "'\n";
            int count = (int)(DurationOriginal / Math.Max(1, m_p_source.Duration)) + 1;
            m_s_path = graph.TempFile("ffconcat version 1.0\n" + string.Concat(Enumerable.Repeat(file, count)));
            return base.Track(graph, type, number);
        }
    }

    /// <summary>
    /// A still picture shown as video for DurationOriginal.
    /// </summary>
    public class MediaSourceImage : MediaSourceStreams
    {
        internal override string Options { get { return "-loop 1 -framerate 25 -t " + Seconds(DurationOriginal); } }
    }

    /// <summary>
    /// Silent stereo audio for DurationOriginal.
    /// </summary>
    public class MediaSourceAudioSilence : MediaSourceStreams, IMediaSourceAudioSilence
    {
        public MediaSourceAudioSilence()
        {
            m_s_path = "anullsrc";
            m_i_audioTracks = 1;
        }

        internal override string Options { get { return "-f lavfi -t " + Seconds(DurationOriginal); } }
    }

    /// <summary>
    /// One source made of tracks of others.
    /// </summary>
    public class MediaSourceSyncReader : MediaSourceStreams, IMediaSourceSyncReader
    {
        private Dictionary<int, KeyValuePair<MediaSource, int>> m_a_tracks = new Dictionary<int, KeyValuePair<MediaSource, int>>();

        public void AddTrack(int type, int number, IMediaSource source, int sourceTrack)
        {
            m_a_tracks[(type << 16) | number] = new KeyValuePair<MediaSource, int>((MediaSource)source, sourceTrack);
        }

        public override int GetTrackEnabled(int type, int number)
        {
            return m_a_tracks.ContainsKey((type << 16) | number) ? 1 : 0;
        }

        internal override string Track(FilterGraph graph, int type, int number)
        {
            KeyValuePair<MediaSource, int> track = m_a_tracks[(type << 16) | number];
            return track.Key.Track(graph, type, track.Value);
        }
    }

    /// <summary>
    /// Spans of time, in microseconds, cut out of a multiview.
    /// </summary>
    public class DeleteInterval : IDeleteInterval
    {
        internal List<long[]> m_a_intervals = new List<long[]>();

        public void AddInterval(long start, long end)
        {
            m_a_intervals.Add(new long[] { start, end });
        }
    }

    /// <summary>
    /// A background with each view scaled into its cell, less the deleted intervals.
    /// </summary>
    public class MediaSourceMultiview : MediaSource, IMediaSourceMultiview
    {
        private MediaSource m_p_background;
        private int m_i_backgroundTrack;
        private DeleteInterval m_p_interval = new DeleteInterval();
        // Each view overlays itself on the video pad it is given and returns the result.
        private List<Func<FilterGraph, string, string>> m_a_views = new List<Func<FilterGraph, string, string>>();

        public void SetSource(MediaSource background, int track)
        {
            m_p_background = background;
            m_i_backgroundTrack = track;
        }

        public void AddView(IMediaSourceStreams source, int track, int x, int y, int width, int height,
            int option1, int option2, int option3, int option4)
        {
            MediaSource view = (MediaSource)source;
            m_a_views.Add((graph, pad) => graph.Filter(pad + graph.Filter(view.Track(graph, TYPE_VIDEO, track),
                "scale=" + width + ":" + height), "overlay=" + x + ":" + y));
        }

        public void SetDeleteInterval(IDeleteInterval interval)
        {
            m_p_interval = (DeleteInterval)interval;
        }

        public void Close()
        {
            m_p_background = null;
            m_a_views.Clear();
        }

        public override int GetTrackEnabled(int type, int number)
        {
            return m_p_background.GetTrackEnabled(type, number);
        }

        internal override string Track(FilterGraph graph, int type, int number)
        {
            // Frames inside an interval are dropped, and later ones move back by the intervals
            // they follow.
            string keep = "not(0" + string.Concat(m_p_interval.m_a_intervals.Select(interval =>
                "+gte(t," + Seconds(interval[0]) + ")*lt(t," + Seconds(interval[1]) + ")")) + ")";
            string shift = "(0" + string.Concat(m_p_interval.m_a_intervals.Select(interval =>
                "+gte(T," + Seconds(interval[1]) + ")*" + Seconds(interval[1] - interval[0]))) + ")/TB";
            if (type != TYPE_VIDEO)
                return graph.Filter(m_p_background.Track(graph, type, number), "aselect='" + keep + "',asetpts='PTS-" + shift + "'");
            string pad = m_p_background.Track(graph, type, m_i_backgroundTrack);
            foreach (Func<FilterGraph, string, string> view in m_a_views)
                pad = view(graph, pad);
            // An overlay repeats its last frame when a view ends with the background: a frame at
            // the time of the one before it is dropped.
            return graph.Filter(pad, "select='" + keep + "*not(eq(t,prev_selected_t))',setpts='PTS-" + shift + "'");
        }

        internal override long Length
        {
            get
            {
                long length = m_p_background.Length;
                long kept = length;
                foreach (long[] interval in m_p_interval.m_a_intervals)
                    kept -= Math.Max(0, Math.Min(interval[1], length) - Math.Max(interval[0], 0));
                return kept;
            }
        }
    }
}
