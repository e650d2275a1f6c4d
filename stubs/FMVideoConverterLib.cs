// Stand-in for the outside FMVideoConverterLib media library, which can't be had: it converts a
// source by handing on to ffmpeg, which runs in the background.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FMMediaFormatsLib;
using FMMediaSourceLib;

namespace FMVideoConverterLib
{
    public interface IVideoConverter
    {
        void SetSource(IMediaSource source);
        void SetTempDirectory(string path);
        void SetFileFormat(IFormatFile format);
        void SetTrackFormat(int type, int id, IFormatCodecBase format);
        int Save(string path);
        long Progress { get; }
        void Pause();
        void Resume();
        void Cancel();
        void Close();
    }

    public class VideoConverter : IVideoConverter
    {
        private const int SIGCONT = 18;
        private const int SIGSTOP = 19;

        private MediaSource m_p_source;
        private IFormatFile m_p_fileFormat;
        private string m_s_tempPath;
        private FilterGraph m_p_graph;
        // Each track adds its pads to the graph and returns its output options.
        private List<Func<FilterGraph, string>> m_a_tracks = new List<Func<FilterGraph, string>>();
        private Process m_p_process;
        private volatile int m_i_progress;

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public void SetSource(IMediaSource source)
        {
            m_p_source = (MediaSource)source;
        }

        /// <summary>
        /// Where the input lists of a conversion are written.
        /// </summary>
        public void SetTempDirectory(string path)
        {
            m_s_tempPath = path;
        }

        public void SetFileFormat(IFormatFile format)
        {
            m_p_fileFormat = format;
        }

        /// <summary>
        /// Output track id of type is made from the source's id-th track of that type.
        /// </summary>
        public void SetTrackFormat(int type, int id, IFormatCodecBase format)
        {
            m_a_tracks.Add(graph =>
            {
                string pad = m_p_source.Track(graph, type, id);
                FormatCodecVideo video = format as FormatCodecVideo;
                if (video != null)
                    return string.Format(" -map {0} -c:v:{1} {2} -b:v:{1} {3} -fps_mode:v:{1} cfr -r:v:{1} {4}/{5}",
                        graph.Filter(pad, string.Format("scale={0}:{1},setsar={2}/{3}", video.m_i_width, video.m_i_height,
                            video.m_i_sarNum, video.m_i_sarDen)),
                        id, video.CodecBSTR, video.Bitrate, video.TimeBaseDen, video.TimeBaseNum);
                IFormatCodecAudio audio = (IFormatCodecAudio)format;
                // An input stream is mapped without its brackets, a filter's output with them.
                return string.Format(" -map {0} -c:a:{1} {2} -b:a:{1} {3} -ar:a:{1} {4} -ac:a:{1} {5}",
                    pad.StartsWith("[f") ? pad : pad.Trim('[', ']'), id, audio.CodecBSTR, audio.Bitrate,
                    audio.SampleRate, audio.Channels);
            });
        }

        /// <summary>
        /// Starts ffmpeg and returns 0, or non-zero when it can't start.
        /// </summary>
        public int Save(string path)
        {
            FilterGraph graph = m_p_graph = new FilterGraph(m_s_tempPath);
            string tracks = string.Concat(m_a_tracks.Select(track => track(graph)));
            string filters = graph.m_a_filters.Count > 0 ? "-filter_complex \"" + string.Join(";", graph.m_a_filters) + "\"" : "";
            long length = m_p_source.Length;
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", string.Format(
                "-nostdin -y -v error -progress pipe:1 -nostats {0}{1}{2} -f {3} -metadata comment=\"{4}\" \"{5}\"",
                graph.m_s_inputs, filters, tracks, m_p_fileFormat.FormatBSTR, m_p_fileFormat.Comment, path.Replace('\\', '/')));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            m_i_progress = 0;
            try
            {
                m_p_process = Process.Start(info);
            }
            catch (Win32Exception)
            {
                return 1;
            }
            m_p_process.OutputDataReceived += (sender, e) =>
            {
                long time;
                if (e.Data != null && e.Data.StartsWith("out_time_us=") && long.TryParse(e.Data.Substring(12), out time) && length > 0)
                    m_i_progress = (int)Math.Max(0, Math.Min(100, time * 100 / length));
            };
            m_p_process.BeginOutputReadLine();
            return 0;
        }

        /// <summary>
        /// 0 to 100 while ffmpeg runs, -1 once it has ended or was cancelled.
        /// </summary>
        public long Progress
        {
            get { return m_p_process == null || m_p_process.HasExited ? -1 : m_i_progress; }
        }

        public void Pause()
        {
            if (m_p_process != null && !m_p_process.HasExited)
                kill(m_p_process.Id, SIGSTOP);
        }

        public void Resume()
        {
            if (m_p_process != null && !m_p_process.HasExited)
                kill(m_p_process.Id, SIGCONT);
        }

        public void Cancel()
        {
            if (m_p_process != null && !m_p_process.HasExited)
                m_p_process.Kill();
        }

        /// <summary>
        /// Waits for ffmpeg and readies the converter for the next source.
        /// </summary>
        public void Close()
        {
            if (m_p_process != null)
            {
                m_p_process.WaitForExit();
                m_p_process.Dispose();
                m_p_process = null;
            }
            if (m_p_graph != null)
                m_p_graph.m_a_files.ForEach(File.Delete);
            m_p_graph = null;
            m_a_tracks.Clear();
            m_p_source = null;
        }
    }
}
