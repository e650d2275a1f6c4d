// Stand-in for the outside FMMediaFormatsLib media library, which can't be had: plain holders of
// the output formats that FMVideoConverterLib hands on to ffmpeg.
namespace FMMediaFormatsLib
{
    public interface IFormatCodecBase
    {
        /// <summary>
        /// ffmpeg's name of the encoder.
        /// </summary>
        string CodecBSTR { get; set; }
        int Bitrate { get; set; }
    }

    public interface IFormatCodecVideo : IFormatCodecBase
    {
        void InitBySampleAspect(int width, int height, int sarNum, int sarDen);
        int TimeBaseNum { get; set; }
        int TimeBaseDen { get; set; }
    }

    public interface IFormatCodecAudio : IFormatCodecBase
    {
        int SampleRate { get; set; }
        int Channels { get; set; }
    }

    public interface IFormatFile
    {
        /// <summary>
        /// ffmpeg's name of the container.
        /// </summary>
        string FormatBSTR { get; set; }
        string Comment { get; set; }
    }

    public class FormatCodecVideo : IFormatCodecVideo
    {
        internal int m_i_width, m_i_height, m_i_sarNum = 1, m_i_sarDen = 1;

        public string CodecBSTR { get; set; }
        public int Bitrate { get; set; }
        public int TimeBaseNum { get; set; }
        public int TimeBaseDen { get; set; }

        public void InitBySampleAspect(int width, int height, int sarNum, int sarDen)
        {
            m_i_width = width;
            m_i_height = height;
            m_i_sarNum = sarNum;
            m_i_sarDen = sarDen;
        }
    }

    public class FormatCodecAudio : IFormatCodecAudio
    {
        public string CodecBSTR { get; set; }
        public int Bitrate { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }

    public class FormatFile : IFormatFile
    {
        public string FormatBSTR { get; set; }
        public string Comment { get; set; }
    }
}
