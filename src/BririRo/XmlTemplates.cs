namespace BririRo
{
    /// <summary>
    /// Format strings of the messages the manager reports for its actions.
    /// </summary>
    public static class XmlTemplates
    {
        /// <summary>
        /// {0} callback (Base64), {1} source, {2} SQL elements, {3} complete, {4} error code,
        /// {5} flags, {6} system file, {7} size, {8} modification date, {9} file name.
        /// </summary>
        public static readonly string UploadFileComplete = "<DalvoniaFile callback=\"{0}\" source=\"{1}\" complete=\"{3}\" errorcode=\"{4}\" flags=\"{5}\" system=\"{6}\" size=\"{7}\" modified=\"{8}\" name=\"{9}\">{2}</DalvoniaFile>";

        /// <summary>
        /// {0} callback (Base64), {1} cache file (Base64), {2} source (Base64), {3} error code,
        /// {4} the server's file ID.
        /// </summary>
        public static readonly string CheckDeDuplicationFailed = "<DalvoniaFile callback=\"{0}\" cache=\"{1}\" source=\"{2}\" errorcode=\"{3}\" fileid=\"{4}\"/>";

        /// <summary>
        /// {0} GUID, {1} action ID, {2} the DalvoniaFile elements.
        /// </summary>
        public static readonly string CompleteHeader = "<OnlineApi><GUID>{0}</GUID><Response type=\"UploadComplete\" id=\"{1}\">{2}</Response></OnlineApi>";

        /// <summary>
        /// {0} GUID, {1} action ID, {2} the DalvoniaFile elements.
        /// </summary>
        public static readonly string CheckDeDuplicationFailedHeader = "<OnlineApi><GUID>{0}</GUID><Response type=\"CheckDeDuplicationFailed\" id=\"{1}\">{2}</Response></OnlineApi>";

        /// <summary>
        /// {0} GUID, {1} action ID.
        /// </summary>
        public static readonly string NewFolderQueueComplete = "<OnlineApi><GUID>{0}</GUID><Response type=\"NewFolderQueueComplete\" id=\"{1}\"/></OnlineApi>";

        /// <summary>
        /// {0} GUID, {1} action ID, {2} download speed, {3} upload speed (bytes per second).
        /// </summary>
        public static readonly string SpeedInfo = "<OnlineApi><GUID>{0}</GUID><Response type=\"SpeedInfo\" id=\"{1}\"><DownloadSpeed>{2}</DownloadSpeed><UploadSpeed>{3}</UploadSpeed></Response></OnlineApi>";
    }
}
