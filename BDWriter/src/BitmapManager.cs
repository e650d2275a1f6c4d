using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace BDWriter
{
    /// <summary>
    /// Draws the text pictures of the menus: the disc name, each title's caption and duration, and
    /// the text menu pages. Pictures are white text on a transparent ground, saved as PNG.
    /// </summary>
    public static class BitmapManager
    {
        private const int PAGE_WIDTH = 1920;
        private const int PAGE_HEIGHT = 1080;
        private const int TITLES_PER_PAGE = 8;
        private const int ROW_HEIGHT = 100;

        // Picture size and font size in pixels of each ImageType, in the order of the enum.
        private static readonly Size[] SIZES = { new Size(PAGE_WIDTH, 160), new Size(1200, ROW_HEIGHT), new Size(300, ROW_HEIGHT) };
        private static readonly float[] FONT_SIZES = { 72, 44, 44 };

        /// <summary>
        /// One picture per string of data. GET hands them back in bitmaps; SAVE writes them under
        /// path as disk_name_N.png, title_menu_N.png or duration_N.png. Returns false on failure.
        /// </summary>
        public static bool createBitmap(string path, string[] data, ref List<Bitmap> bitmaps, Constants.ImageType type, Constants.ManipulationMode mode)
        {
            try
            {
                List<Bitmap> pictures = new List<Bitmap>();
                using (Font font = new Font(FontFamily.GenericSansSerif, FONT_SIZES[(int)type], GraphicsUnit.Pixel))
                using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
                {
                    format.LineAlignment = StringAlignment.Center;
                    format.Trimming = StringTrimming.EllipsisCharacter;
                    foreach (string text in data)
                    {
                        Bitmap picture = new Bitmap(SIZES[(int)type].Width, SIZES[(int)type].Height);
                        using (Graphics graphics = Graphics.FromImage(picture))
                        {
                            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                            graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, picture.Width, picture.Height), format);
                        }
                        pictures.Add(picture);
                    }
                }

                if (mode == Constants.ManipulationMode.GET)
                {
                    bitmaps = pictures;
                    return true;
                }
                for (int i = 0; i < pictures.Count; i++)
                {
                    Save(pictures[i], path, string.Format("{0}_{1}.png", type.ToString().ToLowerInvariant(), i));
                    pictures[i].Dispose();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lays each caption beside its duration, one row per title and eight titles to a page,
        /// and saves the pages under path as menu_0.png, menu_1.png... With navigation (more than
        /// nine titles) the rows move up, leaving the bottom of the page to the navigation of the
        /// background.
        /// </summary>
        public static bool createFullBitmap(string path, List<Bitmap> titles, List<Bitmap> durations, bool navigation)
        {
            try
            {
                int top = navigation ? 140 : 240;
                for (int page = 0; page * TITLES_PER_PAGE < titles.Count; page++)
                {
                    using (Bitmap picture = new Bitmap(PAGE_WIDTH, PAGE_HEIGHT))
                    {
                        using (Graphics graphics = Graphics.FromImage(picture))
                        {
                            for (int i = page * TITLES_PER_PAGE; i < Math.Min(titles.Count, (page + 1) * TITLES_PER_PAGE); i++)
                            {
                                int y = top + (i % TITLES_PER_PAGE) * ROW_HEIGHT;
                                graphics.DrawImageUnscaled(titles[i], 160, y);
                                graphics.DrawImageUnscaled(durations[i], 1460, y);
                            }
                        }
                        Save(picture, path, "menu_" + page + ".png");
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes through a FileStream, whose path MONO_IOMAP maps, creating the folder.
        /// </summary>
        private static void Save(Bitmap picture, string path, string name)
        {
            Directory.CreateDirectory(path);
            using (FileStream stream = new FileStream(Path.Combine(path, name), FileMode.Create))
            {
                picture.Save(stream, ImageFormat.Png);
            }
        }
    }
}
