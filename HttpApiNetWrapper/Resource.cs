using System;
using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// A resource of a resource update that is neither a server nor a channel (user buttons).
    /// </summary>
    internal class Resource : IResource
    {
        public int Id { get; set; }
        public Guid Owner { get; set; }
        public string Title { get; set; }
        public ResourceType Type { get; set; }
        /// <summary>
        /// 0 for the main server.
        /// </summary>
        public int Server { get; set; }

        public ResourceDescriptor GetDescriptor() => new ResourceDescriptor { Id = Id, Server = Server, Title = Title, Type = Type };
    }
}
