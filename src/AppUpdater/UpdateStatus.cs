namespace AppUpdater
{
    /// <summary>
    /// returns the result of the request to check for an update
    /// </summary>
    public struct UpdateStatus
    {
        /// <summary>
        /// Tells whether the update request worked; Message carries the text to report.
        /// </summary>
        public bool Success;
        public string Message;
    }
}
