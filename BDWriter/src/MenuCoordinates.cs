namespace BDWriter
{
    /// <summary>
    /// The six video cells of a 1920x1080 motion menu page: three in a row, two rows.
    /// </summary>
    public static class MenuCoordinates
    {
        public static int[] xLocation = { 80, 680, 1280, 80, 680, 1280 };
        public static int[] yLocation = { 200, 200, 200, 600, 600, 600 };
        public static int videoWidth = 560;
        public static int videoHeight = 316;
    }
}
