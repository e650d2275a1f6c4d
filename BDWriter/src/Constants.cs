namespace BDWriter
{
    /// <summary>
    /// A track slot is type | number: i &amp; TYPE_MASK gives the type and i &amp; NUMBER_MASK the number.
    /// The type codes are the ones the media libraries take.
    /// </summary>
    public static class Constants
    {
        public const int TYPE_VIDEO = 0x10;
        public const int TYPE_AUDIO = 0x20;
        public const int TYPE_MASK = 0x30;
        public const int NUMBER_MASK = 0x0F;
        public const int MAX_TRACKS = 0x30;

        public enum TrackCounters { VIDEO_TRACK, AUDIO_TRACK }
        public enum ImageType { DISK_NAME, TITLE_MENU, DURATION }
        public enum ManipulationMode { SAVE, GET }
    }
}
