namespace BDWriter
{
    /// <summary>
    /// The kind of menu Save builds. Its number is the first line of the info file.
    /// </summary>
    public enum BDMenuType
    {
        BD_MENU_NONE = 0,
        BD_MENU_TEXT = 1,
        BD_MENU_MOTION = 2
    }
}
