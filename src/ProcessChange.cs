namespace ReLauncher
{
    /// <summary>
    /// One process start or end as the driver reported it. SessionId of an ended process comes
    /// from the cache filled when its start was seen.
    /// </summary>
    internal class ProcessChange
    {
        public int Id { get; set; }

        public int SessionId { get; set; }

        /// <summary>
        /// The file name of the image, such as "notepad.exe".
        /// </summary>
        public string Name { get; set; }

        public string FullPath { get; set; }

        public ProcessChangeType Type { get; set; }

        public bool Created { get; set; }
    }
}
