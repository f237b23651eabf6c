/*
 * Describes an HTTP API server by host, separate HTTP and HTTPS ports, a scheme flag and
 * credentials, and derives base URLs from them. A location string is parsed into a host and one
 * port. ActualLocation picks the scheme and port by UseHttps and feeds CreateUri and
 * HttpApiConfig. The password is kept as XOR-masked longs under a per-instance key taken from the
 * clock; the setter packs it and the getter unpacks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{

    [Serializable]
    public class HttpApiLocation
    {
        public string Host = "localhost";
        public ushort Port = 8080;
        public ushort HttpsPort = 8083;
        public bool UseHttps = false;

        public string User = "admin";
        public string Password
        {
            get
            {
                return new string(GetSetPw(_something).ToArray());
            }
            set
            {
                _something = GetSetPw(value).ToList();
            }
        }

        /// <summary>
        /// Each long is unmasked with _a and yields up to four 16-bit chars from the low bits
        /// upward, stopping at the first zero char in that long.
        /// </summary>
        private IEnumerable<char> GetSetPw(IEnumerable<long> arg)
        {
            var pw = new List<char>();
            
            foreach(var l in arg)
            {
                foreach(var i in Enumerable.Range(0,4))
                {
                    var c = (char) (((l ^ _a) >> (16*i)) & 0xffff);
                    if (c == 0) break;
                    pw.Add(c);
                }
            }

            return pw;
        }

        /// <summary>
        /// Packs four chars per long at bit offsets 0, 16, 32 and 48 and masks each long with _a:
        /// "abcde" gives one full long for a–d and a second long holding only e.
        /// </summary>
        private IEnumerable<long> GetSetPw(string arg)
        {
            var i = 0;
            long u = 0;
            var r = new List<long>();

            foreach(var c in arg)
            {
                u |= ((long)c) << 16 * (i%4);
                if(i++%4 == 3)
                {
                    r.Add(u ^ _a);
                    u = 0;
                }
            }

            // Flushes the last partial group; its unused high chars stay zero, and the decoder
            // reads a zero char as the end.
            if(u != 0) r.Add(u ^ _a);
            return r;
        }

        private List<long> _something = new List<long>();

        /// <summary>
        /// The key differs per instance, so Assign copies the password through the Password
        /// accessors, which re-encode it under the receiving instance's key.
        /// </summary>
        private readonly long _a = DateTime.UtcNow.Ticks;


        public HttpApiLocation()
        {
        }


        public static HttpApiLocation Parse(string location, bool isHttps = false)
        {
            return new HttpApiLocation(location, isHttps);
        }

        public HttpApiLocation(string location, bool isHttps)
        {
            // Only the first colon splits. "localhost:9000" sets port 9000, "server" keeps the
            // scheme's default port, and ":9000" leaves Host as localhost. A non-numeric or
            // out-of-range port makes UInt16.Parse throw.
            var separator = location.IndexOf(":", StringComparison.InvariantCultureIgnoreCase);

            UseHttps = isHttps;

            ushort port = 8080;
            if (separator > 0)
            {
                Host = location.Substring(0, separator);
                port = UInt16.Parse(location.Substring(separator + 1));
            }
            else if (separator < 0)
            {
                Host = location;
                port = (ushort) (UseHttps ? 8083 : 8080);
            }
            else if (separator == 0)
            {
                port = UInt16.Parse(location.Substring(separator + 1));
            }

            // Only the chosen scheme's port is set; the other port keeps its field default.
            if (UseHttps)
            {
                HttpsPort = port;
            }
            else
            {
                Port = port;
            }
        }

        public HttpApiLocation Copy()
        {
            var result = new HttpApiLocation();
            result.Assign(this);
            return result;
        }

        public void Assign(HttpApiLocation other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            Host = other.Host;
            Port = other.Port;
            HttpsPort = other.HttpsPort;
            UseHttps = other.UseHttps;
            User = other.User;
            Password = other.Password;
        }

        [JsonIgnore]
        public string Location => $"{Host}:{Port}";

        [JsonIgnore]
        public string SecureLocation => $"{Host}:{HttpsPort}";

        [JsonIgnore]
        public string HttpLocation => "http://" + Location;

        [JsonIgnore]
        public string HttpsLocation => "https://" + SecureLocation;

        [JsonIgnore]
        public string ActualLocation => UseHttps ? HttpsLocation : HttpLocation;

        public Uri CreateUri(string pathAndQuery)
        {
            return new Uri("{0}{1}".W(ActualLocation, pathAndQuery));
        }

        public override string ToString()
        {
            return User + "@" + ActualLocation;
        }
    }

}
