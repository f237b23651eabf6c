using System;
using System.Collections.Generic;
using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// What a server monitor tells of a server, a channel and another resource.
    /// </summary>
    public class ServerDescriptor
    {
        public int Id { get; }
        public string Name { get; }
        public string Ip { get; }

        public ServerDescriptor(int id, string name, string ip)
        {
            Id = id;
            Name = name;
            Ip = ip;
        }
    }

    public class ChannelDescriptor
    {
        public int Id { get; set; }
        public int Server { get; set; }
        public Guid Uid { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// host[:port] of the server that serves the channel.
        /// </summary>
        public string Location { get; set; }
        public PtzCapabilities PtzCapabilites { get; set; }
        public IEnumerable<PtzPreset> PtzPresets { get; set; }
        public IEnumerable<PtzTour> PtzTours { get; set; }
    }

    public class ResourceDescriptor
    {
        public int Id { get; set; }
        /// <summary>
        /// 0 for the main server.
        /// </summary>
        public int Server { get; set; }
        public string Title { get; set; }
        public ResourceType Type { get; set; }
    }
}
