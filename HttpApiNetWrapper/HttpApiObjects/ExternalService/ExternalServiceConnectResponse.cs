using System;
using System.Linq;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Response to the API's registration POST.
    /// </summary>
    public class ExternalServiceConnectResponse : EventArgs
    {
        /// <summary>
        /// Title.
        /// </summary>
		public string Title { get; set; }
        /// <summary>
        /// Token to identify this External Service.
        /// </summary>
        public string PushToken { get; set; }
        /// <summary>
        /// Token to identify this connection.
        /// </summary>
        public string NotificationToken { get; set; }
        /// <summary>
        /// Sources it's registered to, can be empty.  The API implementation
        /// can filter events based on this source ids.
        /// </summary>
        public uint[] Targets { get; set; }
		/// <summary>
		/// Event types this service susbcribes to.
		/// </summary>
		public string[] Events { get; set; }
        /// <summary>
        /// VMS's software version.
        /// </summary>
        public ulong Version { get; set; }
        /// <summary>
        /// Textual version helper.
        /// </summary>
        public string VersionText { get; set; }
        /// <summary>
        /// VMS's software version.
        /// </summary>
        public uint ServerVersion { get; set; }

        /// <summary>
        /// Used to copy response after connection.
        /// </summary>
        /// <returns>Copy of this object.</returns>
        public ExternalServiceConnectResponse CreateCopy()
        {
	        // Arrays are copied so the copy does not share them.
	        return new ExternalServiceConnectResponse
	               {
		               Title = Title,
		               PushToken = PushToken,
		               NotificationToken = NotificationToken,
		               Targets = Targets?.ToArray(),
		               Events = Events?.ToArray(),
		               Version = Version,
		               VersionText = VersionText,
		               ServerVersion = ServerVersion
	               };
        }
    }
}
