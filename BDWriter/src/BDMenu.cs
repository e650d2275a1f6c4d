/*
 * Builds a Blu-ray disc folder from a list of titles, with an optional text or motion menu.
 * Callers register sources with AddSource, set paths and options through the properties, then call
 * Save, which checks the input and starts a background thread running SaveInternal. That thread
 * renders the menu, converts each title into a temporary MPEG-TS file, passes each file to
 * BDStructureManager through PostProcessMTS, and finally writes the fixed disc files plus a text
 * info file. The caller's thread and the worker share only flag fields: Cancel, Pause and Resume
 * set flags that the worker's polling loops pass on to the running converter or structure manager,
 * and the worker publishes 0–100 in m_i_progress, setting it back to -1 when it stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Drawing;
using FMMediaSourceLib;
using FMMediaFormatsLib;
using BDStructure;

namespace BDWriter
{
    public class BDMenu
    {
        #region constants for path
        /// <summary>
        /// Folder paths are appended to m_s_outputPath, so each starts with a backslash; each
        /// BACKUP path mirrors a primary folder and receives an identical copy of the same resource
        /// in addBDStructureElements.
        /// </summary>
        private const string CERTIFICATE_PATH = @"\CERTIFICATE\";
        private const string CERTIFICATE_BACKUP_PATH = @"\CERTIFICATE\" + @"BACKUP\";

        /// <summary>
        /// INFO_PATH equals JAR_PATH, so the info file "data" is written next to 00000.jar in
        /// BDMV\JAR, the folder whose images subfolder the picture generators fill.
        /// </summary>
        private const string INFO_PATH = @"\BDMV\" + @"JAR\";
        private const string JAR_PATH = @"\BDMV\" + @"JAR\";
        private const string BDJO_PATH = @"\BDMV\" + @"BDJO\";
        private const string JAR_BACKUP_PATH = @"\BDMV\" + @"BACKUP\" + @"JAR\";
        private const string BDJO_BACKUP_PATH = @"\BDMV\" + @"BACKUP\" + @"BDJO\";

        private const string INDEX_PATH = @"\BDMV\";
        private const string MO_PATH = @"\BDMV\";
        private const string INDEX_BACKUP_PATH = @"\BDMV\" + @"BACKUP\";
        private const string MO_BACKUP_PATH = @"\BDMV\" + @"BACKUP\";

        private const string INDEX_FILE = "index.bdmv";
        private const string MO_FILE = "MovieObject.bdmv";
        private const string BDJO_FILE = "00000.bdjo";
        private const string JAR_FILE = "00000.jar";
        private const string CERTIFICATE_FILE = "app.discroot.crt";
        private const string INFO_FILE = "data";
        #endregion
        
        /// <summary>
        /// Result of the last background run; Save resets it to FM_OK and the worker overwrites it
        /// on failure, so callers read it through getError once GetProgress has gone back to -1.
        /// </summary>
        BDState         m_error;
        Thread worker;

        // Menu variables
        private IFormatCodecVideo m_p_menuCodecV;
        private IFormatCodecAudio m_p_menuCodecA;
        private IFormatFile m_p_formatFile;
        /// <summary>
        /// Titles in the order they were added; a title's index here sets its motion menu page
        /// (index / 6) and slot (index % 6) and its place in the conversion order.
        /// </summary>
        private List<BDTitle> m_a_titles  = new List<BDTitle>();
        private string          m_s_diskTitle               = "";
        private string          m_s_outputPath              = "";
        private string          m_s_tempPath                = "";
        private string          m_s_tempFilename            = "";
        /// <summary>
        /// All times are microseconds (TIME_BASE); the default chapter period is 900,000,000 µs,
        /// which PostProcessMTS passes on as whole minutes, "15".
        /// </summary>
        private long            m_i_chapterPeriod           = 15 * TIME_BASE * 60;  //15 min
        /// <summary>
        /// Each motion menu page lasts m_i_menuDuration (15 s); the m_i_startTime (5 s) before it
        /// is cut off, so sources are prepared to run menuDuration + startTime = 20 s.
        /// </summary>
        private long            m_i_menuDuration            = 15 * TIME_BASE;
        private long            m_i_startTime               = 5 * TIME_BASE;

        // Local variables
        private long        m_i_menuTime;  // Estimated menu time
        /// <summary>
        /// Menu time plus video time is the denominator of both progress formulas; menu time is
        /// menuDuration times the number of motion pages, and zero for text menus and no menu.
        /// </summary>
        private long        m_i_videoTime; // Estimated video time
        private int         m_i_loop;
        private int         m_i_returnToMenu;
        /// <summary>
        /// Index handed to BDStructureManager for the next output; Save sets it to 0,
        /// CreateMenuText uses up one value, and each PostProcessMTS call uses up one, so motion
        /// menu pages take the lowest indices and titles follow.
        /// </summary>
        private int         m_i_outputIndex;
        /// <summary>
        /// m_i_pause is set by Pause and Resume; m_i_pausePrev holds the last state passed to the
        /// converter, so the polling loops call Pause or Resume only when the two differ.
        /// </summary>
        private int         m_i_pause;
        private int         m_i_pausePrev;
        /// <summary>
        /// Cleared by Cancel, and by a motion menu converter that fails to start, to ask the worker
        /// to stop; the worker checks it between steps and in every polling loop.
        /// </summary>
        private volatile int m_i_threadIsRunning;
        /// <summary>
        /// -1 means idle or finished; 0 to 100 is the overall percentage of the current run.
        /// </summary>
        private volatile int m_i_progress;

        // Common media sources
        FMMediaSourceLib.IDeleteInterval          pInterval     = new FMMediaSourceLib.DeleteInterval();
        /// <summary>
        /// These sources are fields created once per BDMenu and reused for every menu page and
        /// title of every Save.
        /// </summary>
        FMVideoConverterLib.IVideoConverter pConverter    = new FMVideoConverterLib.VideoConverter();
        FMMediaSourceLib.IMediaSourceMultiview    pMultiView    = new FMMediaSourceLib.MediaSourceMultiview();
        /// <summary>
        /// One loop wrapper per motion menu slot, because a page shows up to six titles at once and
        /// each short title needs its own wrapper.
        /// </summary>
        FMMediaSourceLib.IMediaSourceLoop[]       pLoop         = { new FMMediaSourceLib.MediaSourceLoop(), new FMMediaSourceLib.MediaSourceLoop(), 
                                                          new FMMediaSourceLib.MediaSourceLoop(), new FMMediaSourceLib.MediaSourceLoop(), 
                                                          new FMMediaSourceLib.MediaSourceLoop(), new FMMediaSourceLib.MediaSourceLoop() };
        /// <summary>
        /// imgSource and pAudioSilence are joined by pJPEGwithAudio into one source, with the
        /// background picture as video and silence as audio, which serves as the motion menu
        /// background.
        /// </summary>
        FMMediaSourceLib.MediaSourceImage	        imgSource     = new FMMediaSourceLib.MediaSourceImage();
        FMMediaSourceLib.IMediaSourceAudioSilence pAudioSilence = new FMMediaSourceLib.MediaSourceAudioSilence();
        FMMediaSourceLib.IMediaSourceSyncReader   pJPEGwithAudio= new FMMediaSourceLib.MediaSourceSyncReader();

        private const long TIME_BASE = 1000000; // 1 second in MicroSecond

        // Common methods
        public BDMenu()
        {
            // Defaults: 1920x1080 square-pixel libx264 video with a 1/25 time base, which
            // PostProcessMTS turns into a frame rate of 25, and bitrate 5 * 1024 * 1024 =
            // 5,242,880; stereo AC-3 audio at bitrate 256000 and 44100 Hz; an MPEG-TS container.
            // MenuFormatCodecVideo can replace the video format.
            m_i_pause = m_i_pausePrev = 0;
            m_p_menuCodecV = new FormatCodecVideo();
            m_p_menuCodecV.InitBySampleAspect(1920, 1080, 1, 1);
            m_p_menuCodecV.CodecBSTR = "libx264";
            m_p_menuCodecV.TimeBaseNum = 1;
            m_p_menuCodecV.TimeBaseDen = 25;
            m_p_menuCodecV.Bitrate = 5 * 1024 * 1024;
            
            m_p_menuCodecA = new FormatCodecAudio();
            m_p_menuCodecA.CodecBSTR = "ac3";
            m_p_menuCodecA.Bitrate = 256000;
            m_p_menuCodecA.SampleRate = 44100;
            m_p_menuCodecA.Channels = 2;

            m_p_formatFile = new FormatFile();
            m_p_formatFile.FormatBSTR = "mpegts";
            m_p_formatFile.Comment = "Dravoto Video Converter";
            // Progress starts at -1 so that polling before Save reads as not running.
            m_i_progress = -1;
        }

        ~BDMenu()
        {

        }

        /// <summary>
        /// No checks are made here, so a source added twice appears as two separate titles; the
        /// result is always FM_OK.
        /// </summary>
        public BDState AddSource(FMMediaSourceLib.IMediaSource pSource, String Title)
        {
            BDTitle titleItem = new BDTitle(pSource, Title);
            m_a_titles.Add(titleItem);
            return BDState.FM_OK;
        }

        public int MovieCount
        {
            get { return m_a_titles.Count; }
        }

        public string GetMovieCaption(int iTitleIndex)
        {
            // Only the upper bound is checked; an index at or past the end gives an empty string
            // instead of throwing.
            if (iTitleIndex < m_a_titles.Count)
                return m_a_titles[iTitleIndex].m_s_title;
            return "";
        }

        public BDState SetMovieCaption(int iTitleIndex, String Caption)
        {
            if (iTitleIndex >= m_a_titles.Count)
                return BDState.FM_ERROR;
            m_a_titles[iTitleIndex].m_s_title = Caption;
            return BDState.FM_OK;
        }
        /// <summary>
        /// Only the title index is range-checked; iTrackID indexes the title's format array
        /// directly, using the packed type-and-number layout that SaveInternal splits with
        /// TYPE_MASK and NUMBER_MASK.
        /// </summary>
        public IFormatCodecBase GetTrackFormat(int iTitleIndex, int iTrackID)
        {
            if (iTitleIndex >= m_a_titles.Count)
                return null;
            return m_a_titles[iTitleIndex].m_p_formats[iTrackID];
        }

        /// <summary>
        /// Replaces the format used when this track is converted; a null format leaves the track
        /// out, since SaveInternal skips null entries.
        /// </summary>
        public BDState SetTrackFormat(int iTitleIndex, int iTrackID, IFormatCodecBase pFormat)
        {
            m_a_titles[iTitleIndex].m_p_formats[iTrackID] = pFormat;
            return BDState.FM_OK;
        }

        public IFormatCodecVideo MenuFormatCodecVideo
        {
            get { return m_p_menuCodecV; }
            set { m_p_menuCodecV = value; }
        }

        /// <summary>
        /// Removing a title shifts every later title down one place, which changes their menu slots
        /// and output order.
        /// </summary>
        public BDState MovieRemoveAt( int Index)
        {
            if (Index >= m_a_titles.Count)
                return BDState.FM_ERROR;
            m_a_titles.RemoveAt(Index);
            return BDState.FM_OK;
        }

        public string TempDirectory
        {
            get { return m_s_tempPath; }
            set { m_s_tempPath = value; }
        }

        public string OutputDirectory
        {
            get { return m_s_outputPath; }
            set { m_s_outputPath = value; }
        }

        public string DiskTitle
        {
            get { return m_s_diskTitle; }
            set { m_s_diskTitle = value; }
        }

        /// <summary>
        /// In microseconds; PostProcessMTS divides by 60 * TIME_BASE with integer division, so a
        /// period under one minute becomes "0".
        /// </summary>
        public long ChapterPeriod
        {
            get { return m_i_chapterPeriod; }
            set { m_i_chapterPeriod = value; }
        }

        /// <summary>
        /// In microseconds; it is the length of each motion menu page and is also written,
        /// unchanged, as the last field of the info file.
        /// </summary>
        public long MenuDuration
        {
            get { return m_i_menuDuration; }
            set { m_i_menuDuration = value; }
        }

        /// <summary>
        /// Used only as "true" or "false" in the info file, where any non-zero value counts as
        /// true; ReturnToMenuAfterTitle works the same way.
        /// </summary>
        public int EnableLoop
        {
            get { return m_i_loop; }
            set { m_i_loop = value; }
        }

        public int ReturnToMenuAfterTitle
        {
            get { return m_i_returnToMenu; }
            set { m_i_returnToMenu = value; }
        }

        /// <summary>
        /// Runs on the caller's thread only through the checks and folder creation, then returns
        /// FM_OK while the work goes on. Missing paths give FM_ERROR_PATH and an empty title list
        /// gives INPUT_PARAMS_ERROR, and neither starts a thread. Poll GetProgress until it returns
        /// -1, then read getError.
        /// </summary>
        public BDState Save(BDMenuType MenuType) 
        {   
            m_i_progress = -1;
            if ( string.IsNullOrEmpty(m_s_diskTitle) || string.IsNullOrEmpty(m_s_outputPath) || string.IsNullOrEmpty(m_s_tempPath))
                return BDState.FM_ERROR_PATH;

            if (m_a_titles == null || m_a_titles.Count <= 0)
                return BDState.INPUT_PARAMS_ERROR;
                
            // Create paths if not exists
            try
            {
                // Directory.CreateDirectory also creates missing parent folders; any exception
                // from either call is reported as a path error.
                CreateDir(m_s_outputPath);
                CreateDir(m_s_tempPath);
            }
            catch
            {
                return BDState.FM_ERROR_PATH;
            }

            // Flags are reset before the thread starts, so the worker never sees cancel, pause or
            // error state left over from a previous run.
            m_i_threadIsRunning = 1;
            m_i_pause = m_i_pausePrev = 0;
            m_i_progress = 0;
            m_i_outputIndex = 0;
            m_error = BDState.FM_OK;

            worker = new Thread(() => SaveInternal(MenuType));
            worker.Name = "BD-Writer";
            worker.Start();

            return BDState.FM_OK;
        }

        /// <summary>
        /// Only clears the flag; the worker notices it at its next check, at most about 100 ms
        /// later in a polling loop, and the caller must keep polling to see the run end.
        /// </summary>
        public BDState Cancel()
        {
            m_i_threadIsRunning = 0;
            return BDState.FM_OK;
        }
        
        /// <summary>
        /// The flag is read by the converter polling loops; the wait loop in PostProcessMTS does
        /// not check it.
        /// </summary>
        public BDState Pause()
        {
            m_i_pause = 1;
            return BDState.FM_OK;
        }
        
        public BDState Resume()
        {
            m_i_pause = 0;
            return BDState.FM_OK;
        }

        /// <summary>
        /// -1 before Save and after a finish, failure or cancel; otherwise 0 to 100.
        /// </summary>
        public int GetProgress()
        {
            return m_i_progress;
        }

        public BDState getError()
        {
            return m_error;
        }

        /// <summary>
        /// Deletes any existing file, then writes the whole buffer; the finally block closes the
        /// writer even if the write throws, and the exception then reaches addBDStructureElements.
        /// </summary>
        private void writeBinaries(string outputPath, byte[] buffer)
        {
            if (File.Exists(outputPath))
                File.Delete(outputPath);

            BinaryWriter bWrite = new BinaryWriter(new FileStream(outputPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
            try
            {
                bWrite.Write(buffer, 0, buffer.Length);
            }
            finally
            {
                bWrite.Close();
            }
        }

        /// <summary>
        /// Writes the text as UTF-16 little-endian with a byte order mark (Encoding.Unicode) to
        /// BDMV\JAR\data under the output folder; FileMode.Create replaces an older file.
        /// </summary>
        private void writeInfoFile(string data)
        {
            using (FileStream stream = new FileStream(m_s_outputPath + INFO_PATH + INFO_FILE, FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(stream, Encoding.Unicode))
                {
                    writer.Write(data);
                }
            }
        }

        private void writeInfoFile(string[] data)
        {
            StreamWriter streamWriter = null;
            // This text is added only once to the file.
            streamWriter = System.IO.File.CreateText(m_s_outputPath + INFO_PATH);

            // Write a line of text to the file
            foreach (string line in data)
            {
                streamWriter.WriteLine(line);
            }

            // Close the stream
            streamWriter.Close();
        }

        private void CreateDir(String dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        #region createMenu&spec
        /// <summary>
        /// A text menu is not encoded as video: both picture steps render images into
        /// BDMV\JAR\images, so the menu adds no time to the progress total. On success it uses up
        /// output index 0, so the first title gets index 1; on failure it sets m_error and
        /// SaveInternal stops before converting any title.
        /// </summary>
        private void CreateMenuText()
        {
            // Create menu
            m_i_menuTime = 0;

            if (genDiskNamePicture() == false)
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            if(genTextMenuPictures() == false)
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            m_i_outputIndex++;
        }

        /// <summary>
        /// Renders one video per menu page, with the background as source 0 and up to six title
        /// sources placed at MenuCoordinates, converts it into m_s_tempFilename and post-processes
        /// it. Pages are done one after another, each reusing pMultiView, pConverter and the same
        /// temp file name.
        /// </summary>
        private void CreateMenuMotion(FMMediaSourceLib.MediaSource jpgSource)
        {
            // Video source
            pInterval.AddInterval(0, m_i_startTime);
            // The two ranges cover the time before m_i_startTime and the time after startTime +
            // menuDuration, so with the defaults what remains is 5 s to 20 s, one 15 s page; both
            // ranges are added again each time this method runs.
            pInterval.AddInterval(m_i_menuDuration + m_i_startTime, long.MaxValue);
            // Six titles per page, rounded up: 13 titles give 13 / 6 = 2 full pages plus 1 for the
            // remainder, 3 pages in all, and m_i_menuTime = 45 s.
            int nMultMenus = m_a_titles.Count / 6;
            int nAddMenu = (m_a_titles.Count % 6 != 0) ? 1 : 0;
            int nTotalMenus = nMultMenus + nAddMenu;
            m_i_menuTime = m_i_menuDuration * nTotalMenus;

            if (genDiskNamePicture() == false)
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            for (int nMenuIndex = 0; nMenuIndex < nTotalMenus; nMenuIndex++)
            {
                // Thread stoped by main thread
                if (m_i_threadIsRunning == 0) return;

                ((FMMediaSourceLib.MediaSourceStreams)jpgSource).DurationOriginal = m_i_menuDuration + m_i_startTime;
                // pMultiView is closed at the end of every page, so the interval and the
                // background are set again at the start of each page.
                pMultiView.SetDeleteInterval(pInterval);
                pMultiView.SetSource(jpgSource, 0);
                // Keeps each slot's acceleration setting so it can be put back after this page is
                // converted.
                FM_ACCELERATION[] acceleration = new FM_ACCELERATION[6];

                for (int i = 0; i < 6; i++)
                {
                    // Slot i of page nMenuIndex shows title i + 6 * nMenuIndex; on the last page
                    // the loop stops at the first index past the end of the list.
                    int nTitleIndex = i + nMenuIndex * 6;
                    if (nTitleIndex >= m_a_titles.Count)
                        break;
                    int nPicLocationX = MenuCoordinates.xLocation[i];
                    int nPicLocationY = MenuCoordinates.yLocation[i];
                    int nVideoWidth = MenuCoordinates.videoWidth;
                    int nVideoHeight = MenuCoordinates.videoHeight;
                    // Clearing the lowest bit rounds positions and sizes down to even numbers, for
                    // example 301 becomes 300; values up to 65535 lose nothing else.
                    nPicLocationX &= 0xFFFE;  // make even
                    nPicLocationY &= 0xFFFE;
                    nVideoWidth &= 0xFFFE;
                    nVideoHeight &= 0xFFFE;
                    // If a title's source does not implement IMediaSourceStreams this cast throws,
                    // and SaveInternal's catch ends the run with FM_ERROR.
                    FMMediaSourceLib.IMediaSourceStreams pStreams = (FMMediaSourceLib.IMediaSourceStreams)m_a_titles[nTitleIndex].m_p_source;
                    acceleration[i] = pStreams.Acceleration;    // Save acceleration
                    pStreams.Acceleration = FM_ACCELERATION.FM_ACCEL_NONE; // Disable acceleration to prevent structure preprocessing
                    pStreams.ReleaseInternalData();

                    long duration = pStreams.Duration;
                    // A title shorter than the 20 s window is wrapped in this slot's loop source,
                    // stretched to that length, so its view lasts the whole page; longer titles
                    // are used as they are.
                    if (duration < m_i_menuDuration + m_i_startTime)
                    {
                        pLoop[i].SetSource(pStreams);
                        pLoop[i].DurationOriginal = m_i_menuDuration + m_i_startTime;
                        pStreams = pLoop[i];
                    }

                    pMultiView.AddView(pStreams, 0, nPicLocationX, nPicLocationY, nVideoWidth, nVideoHeight,
                        1, 1, 1, 100);
                }

                // Multitrack menu
                pConverter.SetSource(pMultiView);
                pConverter.SetTempDirectory(m_s_tempPath);
                pConverter.SetFileFormat(m_p_formatFile);
                pConverter.SetTrackFormat(Constants.TYPE_VIDEO, 0, m_p_menuCodecV);
                pConverter.SetTrackFormat(Constants.TYPE_AUDIO, 0, m_p_menuCodecA);
                
                // A result of 0 means the conversion started; any other result is handled like a
                // cancel, because the cleared flag makes PostProcessMTS skip and the method return
                // with progress -1.
                if (pConverter.Save(m_s_tempFilename) == 0)
                {
                    while (true)
                    {
                        // Cancel is passed to the converter, but polling goes on until Progress
                        // turns negative, so the converter decides when the loop ends.
                        if (m_i_threadIsRunning == 0) // Check for cancel
                            pConverter.Cancel();

                        if (m_i_pause != m_i_pausePrev)
                        {
                            m_i_pausePrev = m_i_pause;
                            if (m_i_pause != 0)
                                pConverter.Pause();
                            else
                                pConverter.Resume();
                        }

                        // A negative Progress ends polling; otherwise it is read as the percentage
                        // done for the current page.
                        long progr = pConverter.Progress;
                        if (progr < 0)
                            break;

                        // Each page counts in proportion to its time. Example: 2 pages of 15 s and
                        // 60 s of titles give a 90 s total; on page index 1 at 50, (100 * 1 + 50)
                        // * 15 / 90 = 25. The microsecond units cancel out.
                        progr = (((100 * nMenuIndex) + progr) * m_i_menuDuration) / (m_i_menuTime + m_i_videoTime); // Compute progress
                        m_i_progress = Math.Max(0, Math.Min(100, (int)progr));
                        Thread.Sleep(100);
                    }
                }
                else
                    m_i_threadIsRunning = 0;

                // Both are closed after every page, whether it finished or was cancelled, before
                // the title sources get their acceleration back.
                pConverter.Close();
                pMultiView.Close();

                // Restore acceleration
                for (int i = 0; i < 6; i++)
                {
                    int nTitleIndex = i + nMenuIndex * 6;
                    if (nTitleIndex >= m_a_titles.Count)
                        break;
                    IMediaSourceStreams pStreams = (IMediaSourceStreams)m_a_titles[nTitleIndex].m_p_source;
                    pStreams.Acceleration = acceleration[i];    // Restore acceleration
                    pStreams.ReleaseInternalData();
                }


                // Convert extra .mts because we have some preprocessing there.
                m_error = PostProcessMTS(m_s_tempFilename, m_p_menuCodecV, m_i_menuDuration);
                // PostProcessMTS has already deleted the temp file; a cancel or an error leaves
                // the remaining pages unrendered and stops the run.
                if (m_i_threadIsRunning == 0 || m_error != BDState.FM_OK)
                {
                    m_i_progress = -1;
                    return;
                }

            } // end of for
        }

        /// <summary>
        /// Body of the worker thread: prepares the menu background, sums title durations for
        /// progress, builds the menu, converts and post-processes each title in list order, and
        /// writes the disc structure only when every earlier step succeeded. Any exception ends the
        /// run with FM_ERROR and progress -1.
        /// </summary>
        private void SaveInternal(BDMenuType MenuType)
        {
            try
            {
                FMMediaSourceLib.MediaSource jpgSource = null;
                string tempPath = m_s_tempPath + @"\bg.jpg";

                byte[] imgBytes = null;
                int threshold = 0;
                // Motion pages hold 6 titles and text menus 8; more titles than that picks the
                // background with navigation, otherwise the one without. With BD_MENU_NONE the
                // threshold stays 0, so any non-empty list picks the navigation background.
                switch (MenuType)
                {
                    case BDMenuType.BD_MENU_MOTION:
                        threshold = 6;
                        break;
                    case BDMenuType.BD_MENU_TEXT:
                        threshold = 8;
                        break;
                }               

                if (m_a_titles.Count > threshold)
                    imgBytes = (byte[])AlroTra.ResImages.ResourceManager.GetObject("jpg_bg");
                else
                    imgBytes = (byte[])AlroTra.ResImages.ResourceManager.GetObject("jpg_bg_no_nav");

                //image background

                try
                {
                    // The embedded image is written to bg.jpg in the temp folder because imgSource
                    // opens it by path; a failed write ends the run with FM_ERROR.
                    File.WriteAllBytes(tempPath, imgBytes);
                }
                catch
                {
                    m_i_progress = -1;
                    m_error = BDState.FM_ERROR;
                    return;
                }
                if (imgSource.Open(tempPath) != 0)
                {
                    m_i_progress = -1;
                    m_error = BDState.CAN_NOT_OPEN_FILE;
                    return;
                }
                // Both background tracks get the same 20 s default length as the title windows in
                // CreateMenuMotion.
                pAudioSilence.DurationOriginal = imgSource.DurationOriginal = m_i_menuDuration + m_i_startTime;
                pJPEGwithAudio.AddTrack(Constants.TYPE_VIDEO, 0, imgSource, 0);
                pJPEGwithAudio.AddTrack(Constants.TYPE_AUDIO, 0, pAudioSilence, 0);
                jpgSource = (FMMediaSourceLib.MediaSource)pJPEGwithAudio;
                // Every menu page and every title is converted into this single file name, which
                // PostProcessMTS deletes after each use.
                m_s_tempFilename = m_s_tempPath + @"\temp_title.mts";

                m_i_menuTime = 0;
                m_i_videoTime = 0;
                // m_i_videoTime is summed before any conversion, so the progress denominator stays
                // fixed for the whole run; titles of 30 s and 60 s give 90 s.
                for (int nTitleIndex = 0; nTitleIndex < m_a_titles.Count; nTitleIndex++)
                {
                    BDTitle title = m_a_titles[nTitleIndex];
                    m_i_videoTime += title.m_i_duration;
                }

                switch (MenuType)
                {
                    case BDMenuType.BD_MENU_TEXT:
                        CreateMenuText();
                        break;
                    case BDMenuType.BD_MENU_MOTION:
                        CreateMenuMotion(jpgSource);
                        break;
                    case BDMenuType.BD_MENU_NONE:
                        break;
                }

                // The background picture is deleted once menu creation has returned, whether or
                // not it succeeded.
                File.Delete(tempPath);


                // A menu failure or cancel stops the run before any title is converted.
                if (m_error != BDState.FM_OK || m_i_threadIsRunning == 0)
                {
                    m_i_progress = -1;
                    return;
                }

                long passedTime = 0;
                // Declared outside the title loop, so it keeps the format of the first enabled
                // video track found in any title, and that format's frame rate is used for every
                // title post-processed afterwards; while it is null, PostProcessMTS is not called.
                IFormatCodecVideo videoFormat = null;
                // Process all titles
                for (int nTitleIndex = 0; nTitleIndex < m_a_titles.Count; nTitleIndex++)
                {
                    BDTitle title = m_a_titles[nTitleIndex];

                    // pConverter is shared with the menu step, so container, source and temp
                    // folder are set again for each title.
                    pConverter.SetFileFormat(m_p_formatFile);
                    pConverter.SetSource(m_a_titles[nTitleIndex].m_p_source);
                    pConverter.SetTempDirectory(m_s_tempPath);

                    // Separate running output track numbers for video and audio, indexed by
                    // TrackCounters: enabled input audio tracks 0 and 2, for example, become
                    // output audio tracks 0 and 1.
                    int[] nTrackId = { 0, 0, 0 };
                    for (int i = 0; i < Constants.MAX_TRACKS; i++)
                    {
                        if (title.m_p_formats[i] != null)
                        {
                            // Each format slot index packs a track type and a track number, which
                            // the two masks split apart.
                            int type = i & Constants.TYPE_MASK;
                            int number = i & Constants.NUMBER_MASK;
                            int enabled = m_a_titles[nTitleIndex].m_p_source.GetTrackEnabled(type, number);
                            // A track that has a format but is disabled in its source is left out,
                            // and types other than video and audio are skipped.
                            if (enabled != 0)
                            {
                                int counter;
                                if (type == Constants.TYPE_VIDEO)
                                {
                                    counter = (int)Constants.TrackCounters.VIDEO_TRACK;
                                    if (videoFormat == null)
                                        videoFormat = (IFormatCodecVideo)title.m_p_formats[i];
                                }
                                else if (type == Constants.TYPE_AUDIO)
                                    counter = (int)Constants.TrackCounters.AUDIO_TRACK;
                                else
                                    continue;

                                pConverter.SetTrackFormat(type, nTrackId[counter], title.m_p_formats[i]);
                                nTrackId[counter]++;
                            }
                        }
                    }

                    // A converter that fails to start ends the title loop with FM_ERROR; titles
                    // already post-processed stay in the output folder.
                    if (pConverter.Save(m_s_tempFilename) != 0)
                    {
                        m_error = BDState.FM_ERROR;
                        m_i_progress = -1;
                        break;
                    }

                    while (true)
                    {
                        // Same cancel and pause forwarding as in the motion menu loop; polling
                        // ends only when the converter reports a negative Progress.
                        if (m_i_threadIsRunning == 0)  // Check for cancel
                            pConverter.Cancel();

                        if (m_i_pause != m_i_pausePrev)     // Pause and resume work
                        {
                            m_i_pausePrev = m_i_pause;
                            if (m_i_pause != 0)
                                pConverter.Pause();
                            else
                                pConverter.Resume();
                        }

                        long progr = pConverter.Progress;
                        if (progr < 0)
                            break;

                        // Finished menu time and finished titles count as done, plus the current
                        // title's percentage weighted by its duration. Example: 30 s of menu and
                        // titles of 30 s and 60 s (120 s total), second title at 50: (100 * (30 +
                        // 30) + 50 * 60) / 120 = 75.
                        progr = ((100 * (passedTime + m_i_menuTime)) + progr * title.m_i_duration) / (m_i_menuTime + m_i_videoTime); // Compute progress
                        m_i_progress = Math.Max(0, Math.Min(100, (int)progr));
                        Thread.Sleep(100);     // Time for stopping work
                    }

                    // passedTime advances even after a cancel, but the check below then ends the
                    // loop.
                    passedTime += title.m_i_duration;
                    pConverter.Close();
                    // Preprocess MTS for structure
                    if (videoFormat != null)
                        m_error = PostProcessMTS(m_s_tempFilename, videoFormat, m_a_titles[nTitleIndex].m_i_duration);

                    if (m_i_threadIsRunning == 0 || m_error != BDState.FM_OK)
                        break;
                }

                // A failed or cancelled run writes no disc files.
                if (m_error == BDState.FM_OK && m_i_threadIsRunning != 0)
                    m_error = addBDStructureElements(MenuType);

                // Reached after success, error or cancel; clearing both values tells a caller
                // polling GetProgress that the run is over.
                m_i_progress = -1;
                m_i_threadIsRunning = 0;

            }
            catch
            {
                // Any exception from the steps above, including an invalid cast of a title source,
                // ends here.
                Console.WriteLine("Error!!!!");
                m_error = BDState.FM_ERROR;
                m_i_progress = -1;
            }
        }


        /// <summary>
        /// Copies fixed embedded resources into the disc layout: the Java archive and its BD-J
        /// object file, index.bdmv, MovieObject.bdmv and the certificate, each also copied into its
        /// matching BACKUP folder, then writes the info file. The first failure skips the remaining
        /// writes and returns CAN_NOT_ADD_STRUCTURE_ELEMENTS.
        /// </summary>
        private BDState addBDStructureElements(BDMenuType MenuType)
        {
            try
            {
                //add jar
                writeBinaries(m_s_outputPath + JAR_PATH + JAR_FILE, AlroTra.Properties.Resources._000001);

                //add bdjo
                writeBinaries(m_s_outputPath + BDJO_PATH + BDJO_FILE, AlroTra.Properties.Resources._00000);

                //add jar backup
                if (!Directory.Exists(m_s_outputPath + JAR_BACKUP_PATH))
                    Directory.CreateDirectory(m_s_outputPath + JAR_BACKUP_PATH);
                writeBinaries(m_s_outputPath + JAR_BACKUP_PATH + JAR_FILE, AlroTra.Properties.Resources._000001);

                //add bdjo backup
                if (!Directory.Exists(m_s_outputPath + BDJO_BACKUP_PATH))
                    Directory.CreateDirectory(m_s_outputPath + BDJO_BACKUP_PATH);
                writeBinaries(m_s_outputPath + BDJO_BACKUP_PATH + BDJO_FILE, AlroTra.Properties.Resources._00000);

                //add index
                writeBinaries(m_s_outputPath + INDEX_PATH + INDEX_FILE, AlroTra.Properties.Resources.index);

                //add MovieObject
                writeBinaries(m_s_outputPath + MO_PATH + MO_FILE, AlroTra.Properties.Resources.MovieObject);

                //add index backup
                writeBinaries(m_s_outputPath + INDEX_BACKUP_PATH + INDEX_FILE, AlroTra.Properties.Resources.index);

                //add MovieObject backup
                writeBinaries(m_s_outputPath + MO_BACKUP_PATH + MO_FILE, AlroTra.Properties.Resources.MovieObject);

                //add certificate
                if (!Directory.Exists(m_s_outputPath + CERTIFICATE_PATH))
                    Directory.CreateDirectory(m_s_outputPath + CERTIFICATE_PATH);
                writeBinaries(m_s_outputPath + CERTIFICATE_PATH + CERTIFICATE_FILE, AlroTra.Properties.Resources.app_discroot);

                //add certificate backup
                if (!Directory.Exists(m_s_outputPath + CERTIFICATE_BACKUP_PATH))
                    Directory.CreateDirectory(m_s_outputPath + CERTIFICATE_BACKUP_PATH);
                writeBinaries(m_s_outputPath + CERTIFICATE_BACKUP_PATH + CERTIFICATE_FILE, AlroTra.Properties.Resources.app_discroot);

                //add info file


                string data;
                // Info file layout, each field followed by '\n': the menu type as its enum
                // integer, "tag", the title count, "tag", the disc title, "tag", one caption per
                // title, "tag", one HH:MM:SS duration per title, "tag", return-to-menu and loop as
                // "true" or "false", "tag", and finally the menu duration with no separator after
                // it.
                char separator = '\n';
                data = string.Format("{0}{1}tag{1}{2}{1}tag{1}{3}{1}tag{1}",
                                        (int) MenuType, 
                                        separator, 
                                        m_a_titles.Count.ToString(),
                                        m_s_diskTitle);

                // Captions and durations are written in list order, the same order used for menu
                // slots and conversion.
                foreach (BDTitle title in m_a_titles)
                {
                    data = data + string.Format("{0}{1}", title.m_s_title, separator);
                }
                data = data + "tag" + separator;

                foreach (BDTitle title in m_a_titles)
                {
                    data = data + string.Format("{0}{1}", calcTimeStructure(title.m_i_duration), separator);
                }
                data = data + "tag" + separator;

                if (m_i_returnToMenu == 0)
                    data = data + "false" + separator;
                else
                    data = data + "true" + separator;

                if (m_i_loop == 0)
                    data = data + "false" + separator;
                else
                    data = data + "true" + separator;

                data = data + "tag" + separator;

                // The menu duration is written in raw microseconds, 15000000 for the default 15 s.
                data = data + Convert.ToString(m_i_menuDuration);


                writeInfoFile(data);
            }
            catch
            {
                return BDState.CAN_NOT_ADD_STRUCTURE_ELEMENTS;
            }
            return BDState.FM_OK;
        }

        /// <summary>
        /// Renders the disc title into the output's BDMV\JAR\images folder in SAVE mode; a false
        /// result or any exception gives false, which callers turn into CAN_NOT_CREATE_PICTURE.
        /// </summary>
        private bool genDiskNamePicture()
        {
            try
            {
                string[] data = { DiskTitle };
                List<Bitmap> bitmaps = null;
                if (BitmapManager.createBitmap(
                    string.Format(@"{0}\{1}\{2}\{3}",
                    OutputDirectory,
                    "BDMV",
                    "JAR",
                    "images"),
                    data,
                    ref bitmaps,
                    Constants.ImageType.DISK_NAME,
                    Constants.ManipulationMode.SAVE) == false)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects captions and HH:MM:SS durations in title order, gets one bitmap list for each
        /// in GET mode, requires both lists to be non-empty, then combines them with
        /// createFullBitmap in the images folder; the last argument says whether there are more
        /// than nine titles.
        /// </summary>
        private bool genTextMenuPictures()
        {
            try
            {
                string[] titles = new string[m_a_titles.Count];
                string[] durations = new string[m_a_titles.Count];

                for (int i = 0; i < m_a_titles.Count; i++ )
                {
                    titles[i] = m_a_titles[i].m_s_title;
                    durations[i] = calcTimeStructure(m_a_titles[i].m_i_duration); 
                }

                List<Bitmap> titlesBitmaps = null;
                List<Bitmap> durationBitmaps = null;

                string path = string.Format(@"{0}\{1}\{2}\{3}",
                    OutputDirectory,
                    "BDMV",
                    "JAR",
                    "images");

                if (BitmapManager.createBitmap(path,
                                            titles,
                                            ref titlesBitmaps,
                                            Constants.ImageType.TITLE_MENU,
                                            Constants.ManipulationMode.GET) == false)
                {
                    return false;
                }

                if (BitmapManager.createBitmap(path,
                                            durations,
                                            ref durationBitmaps,
                                            Constants.ImageType.DURATION,
                                            Constants.ManipulationMode.GET) == false)
                {
                    return false;
                }

                if (titlesBitmaps == null || titlesBitmaps.Count <= 0 || durationBitmaps == null || durationBitmaps.Count <= 0)
                {
                    return false;
                }

                if (BitmapManager.createFullBitmap(path, titlesBitmaps, durationBitmaps, m_a_titles.Count > 9) == false)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Truncates microseconds to whole seconds and formats them as HH:MM:SS, padding each part
        /// to two digits. Example: 5,025,000,000 µs = 5025 s; 5025 / 3600 = 1 hour, leaving 1425 s;
        /// 1425 / 60 = 23 minutes, leaving 45 s, so "01:23:45". Hours of 100 or more print with
        /// three digits.
        /// </summary>
        private string calcTimeStructure(long mcSeconds)
        {
            try
            {
                int nSeconds = (int)(mcSeconds / TIME_BASE);
                // Hour:Min:Sec
                int nHours = nSeconds / 3600;
                nSeconds -= nHours * 3600;
                int nMins = nSeconds / 60;
                nSeconds -= nMins * 60;

                return string.Format("{0}:{1}:{2}",
                                nHours < 10 ? "0" + Convert.ToString(nHours) : Convert.ToString(nHours),
                                nMins < 10 ? "0" + Convert.ToString(nMins) : Convert.ToString(nMins),
                                nSeconds < 10 ? "0" + Convert.ToString(nSeconds) : Convert.ToString(nSeconds));
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Passes a converted temp file to BDStructureManager with the chapter period in whole
        /// minutes, the frame rate, the next output index and the duration in whole seconds, then
        /// waits for it to finish. With the defaults this means "15" minutes and 25 fps. If the run
        /// was already cancelled it only deletes the temp file and returns FM_OK. It deletes
        /// m_s_tempFilename rather than the filename argument; every shown call passes that same
        /// field.
        /// </summary>
        private BDState PostProcessMTS(string filename, IFormatCodecVideo codecFormat, long duration)
        {
            BDState error = BDState.FM_OK;
            if (m_i_threadIsRunning != 0)
            {
                // Post-processe MTS

                string nperiod = (m_i_chapterPeriod / TIME_BASE / 60).ToString();
                // Integer division of the time base denominator by its numerator: the default 25/1
                // gives 25.
                int framerate = codecFormat.TimeBaseDen / codecFormat.TimeBaseNum;
                duration /= TIME_BASE;
                BDStructureManager manager = new BDStructureManager(filename, nperiod , m_i_outputIndex, m_s_outputPath, framerate, (uint)duration);
                // The index advances right after the manager is created, so the next output gets
                // the next index even if this one fails.
                m_i_outputIndex++;
                // Waits until the manager reports a negative progress, passing on a cancel; pause
                // requests are not checked here.
                while (manager.getProgress() >= 0)
                {
                    if (m_i_threadIsRunning == 0)  // Check for cancel
                        manager.cancel();
                    Thread.Sleep(100);     // Time for stopping work
                }
                error = manager.getError();
            }

            // Runs whether or not processing happened, so the shared temp file name is free for
            // the next conversion.
            File.Delete(m_s_tempFilename);

            return error;
        }
        #endregion
    }
}
