namespace BririRo
{
    /// <summary>
    /// The state of a queued file. A file stays Pending until its result arrives and it leaves
    /// the queue.
    /// </summary>
    public enum OnlineFileStatus
    {
        Pending
    }
}
