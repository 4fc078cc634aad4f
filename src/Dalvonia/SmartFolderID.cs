namespace Dalvonia
{
    /// <summary>
    /// Shell folder ids passed to SmartSelectionData.GetFolderPathById; the values are the
    /// CSIDL_* constants of Platforms.Const.
    /// </summary>
    public enum SmartFolderID
    {
        VIDEO_FOLDER = Platforms.Const.CSIDL_VIDS,
        PUBLIC_MUSIC = Platforms.Const.CSIDL_COMMON_MUSIC,
        PUBLIC_IMAGES = Platforms.Const.CSIDL_COMMON_PICTURES,
        PUBLIC_VIDEOS = Platforms.Const.CSIDL_COMMON_VIDEO
    }
}
