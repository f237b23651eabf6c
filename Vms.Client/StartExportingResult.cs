namespace Vms.Client
{
    /// <summary>
    /// Represent result of starting export.
    /// </summary>
    public class StartExportingResult
    {
        /// <summary>
        /// When result is successful.
        /// </summary>
        public bool IsSuccess { get; set; }
    }
}
