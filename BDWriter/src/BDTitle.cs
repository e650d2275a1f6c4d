using FMMediaSourceLib;
using FMMediaFormatsLib;

namespace BDWriter
{
    /// <summary>
    /// One title of the disc: its source, caption, the output format of each track slot and its
    /// duration in microseconds.
    /// </summary>
    public class BDTitle
    {
        public IMediaSource m_p_source;
        public string m_s_title;
        // A slot stays null until SetTrackFormat fills it.
        public IFormatCodecBase[] m_p_formats = new IFormatCodecBase[Constants.MAX_TRACKS];
        public long m_i_duration;

        public BDTitle(IMediaSource pSource, string Title)
        {
            m_p_source = pSource;
            m_s_title = Title;
            m_i_duration = ((IMediaSourceStreams)pSource).Duration;
        }
    }
}
