/*
 * Extends a server location with an external service id and a channel list, and builds the
 * external-service client API URIs from the location's scheme, host and port.
 */
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{
    public class HttpApiConfig : HttpApiLocation
    {
        public uint ExternalServiceId = 0;
        public uint[] Channels = new uint[0];

        public HttpApiConfig()
        {
        }

        public HttpApiConfig(string location)
        {
            // Parse returns a base location, so the base Assign overload runs and
            // ExternalServiceId and Channels keep their defaults.
            Assign(Parse(location));
        }

        public void Assign(HttpApiConfig other)
        {
            base.Assign(other);
            ExternalServiceId = other.ExternalServiceId;
            Channels = other.Channels;
        }

        [JsonIgnore]
        public string ExternalServiceInstanceApiUri => ActualLocation + "/clientApi/externalServices";

        public string PrependWithExternalServiceApiUri(string location = "/")
        {
            return ExternalServiceInstanceApiUri + location;
        }
        [JsonIgnore]
        public string ExternalServiceInstanceUri => $"{ExternalServiceInstanceApiUri}/{ExternalServiceId}";

        public string PrependWithExternalServiceInstanceUri(string location = "/")
        {
            return ExternalServiceInstanceUri + location;
        }


        public override string ToString()
        {
            return "(HttpApiConfig) " + User + "@" + ActualLocation;
        }
    }
}
