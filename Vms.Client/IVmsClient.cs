using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Vms.Client
{
    /// <summary>
    /// Основной интерфейс клиента.
    /// </summary>
    public interface IVmsClient
    {


        /// <summary>
        /// host name or computer IP-address where the server is running
        /// </summary>
        string Host { get; set; }

        /// <summary>
        /// port of the server at Host
        /// </summary>
        int Port { get; set; }
        /// <summary>
        /// user name to connect vms
        /// </summary>
        string User { get; set; }
        /// <summary>
        /// password to connect to VMS
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Use protected protocol (HTTPS)
        /// </summary>
        bool IsHttps { get; set; }
        
        /// <summary>
        ///start async connection
        /// </summary>
        void BeginConnect();

        /// <summary>
        /// terminate the connection 
        /// </summary>
        void Terminate();
        /// <summary>
        /// Activates user button
        /// </summary>
        /// <param name="userButon">User button to be activated</param>
        Task ActivateAsync(IUserButton userButon);

        /// <summary>
        /// Entry point for managing users and groups on the connected server.
        /// </summary>
        IUserManagement GetUserManagement();

        /// <summary>
        /// Creates a local external service; an id of 0 is the default when none is given.
        /// </summary>
        IExternalService CreateExternalService(IEnumerable<SearchCriterion> searchCriteria, string serviceType, string title, int id = 0);

        /// <summary>
        /// channel collection
        /// </summary>
        IReadOnlyDictionary<int, IChannel> Channels { get; }
        
        /// <summary>
        /// user buttons
        /// </summary>
        IReadOnlyDictionary<int, IUserButton> UserButtons { get; }

        /// <summary>
        /// notification of user buttons changes
        /// </summary>
        event EventHandler<UserButtonsUpdatedEventArgs> UserButtonsUpdated;
        
        
        /// <summary>
        /// notification of channels changes
        /// </summary>
        event EventHandler<ChannelsUpdatedEventArgs> ChannelsUpdated;

        /// <summary>
        /// notification when new notifications are available
        /// </summary>
        event EventHandler<NotificationConnectedEventArgs> NotificationConnected;

        /// <summary>
        ///  notification when new notifications become unavailable
        /// </summary>
        event EventHandler<NotificationDisconnectedEventArgs> NotificationDisconnected;
    }
}
