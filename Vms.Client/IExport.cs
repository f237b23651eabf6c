using System;
using System.Threading.Tasks;

namespace Vms.Client
{
    /// <summary>
    /// Describes archive export of a channel
    /// </summary>
    public interface IExport
    {
        /// <summary>
        /// Starts export with the given description
        /// </summary>
        Task<StartExportingResult> StartAsync(ExportDescription exportDescription);

        /// <summary>
        /// Stops export
        /// </summary>
        Task StopAsync();

        /// <summary>
        /// Downloads the exported file
        /// </summary>
        /// <param name="fileName">target file name</param>
        /// <param name="progress">download progress</param>
        Task<DownloadExportResult> DownloadAsync(string fileName, IProgress<float> progress);

        /// <summary>
        /// Raised when export status is obtained
        /// </summary>
        event EventHandler<ExportStatusObtainedEventArgs> ExportStatusObtained;
    }
}
