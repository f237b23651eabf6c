using System.Threading.Tasks;

namespace Vms.Client
{
    /// <summary>
    /// Pan-tilt-zoom preset
    /// </summary>
    public interface IPtzPreset
    {
        /// <summary>
        /// Title is the name shown for the preset.
        /// </summary>
        string Title { get; }
        /// <summary>
        /// Moves the camera to this preset.
        /// </summary>
        Task ActivateAsync();
    }

    /// <summary>
    /// Pan-tilt-zoom tour
    /// </summary>
    public interface IPtzTour
    {
        string Title { get; }
        /// <summary>
        /// Starts the tour; stop it with the channel's DeactivatePTZTourAsync.
        /// </summary>
        Task ActivateAsync();
    }
}
