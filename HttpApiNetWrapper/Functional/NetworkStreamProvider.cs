/*
 * Resolves a URI's host to an IPv4 endpoint at construction. Then, on demand, it opens a
 * keep-alive TCP connection and wraps it in a TLS 1.2 stream when the config asks for HTTPS.
 * Connect starts an asynchronous connect and blocks until the callback signals success or failure
 * through one of two events, or until the timeout. Subclasses take over in HandleConnect once
 * NetworkStream is set. A process-wide cache of HttpClient instances, keyed by server URI and
 * credentials, hands out, replaces and disposes clients under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace HttpApiNetWrapper.Functional
{
	/// <summary>
	/// Provides network streams for notification classes.
	/// Work in progress.
	/// </summary>
	public abstract class NetworkStreamProvider : ISomethingWithGenericLog
	{
        /// <summary>
        /// Each Add overload sets the field matching its argument's type; a later call overwrites
        /// an earlier value.
        /// </summary>
        public class Config : CanBeConfiguredFromFactory
        {
			public bool Https;
			public Uri Uri;

	        public void Add(bool https)
	        {
		        Https = https;
	        }

	        public void Add(Uri uri)
	        {
		        Uri = uri;
	        }
		}

	    protected readonly Uri _uri;
		private readonly IPEndPoint _ep;
		protected EndPoint _localEndPoint;
		protected EndPoint _remoteEndPoint;

		protected readonly TcpClient _tcpClient;

		protected Stream NetworkStream { get; private set; }

	    private const int _ConnectTimeoutMs = 15000;

	    private readonly bool _https;

		protected readonly IGenericLog DefaultLog;

		/// <summary>
		/// A host that already parses as an IP address is used as-is, even if it is IPv6; otherwise
		/// a blocking DNS lookup takes the first IPv4 address and throws
		/// ArgumentOutOfRangeException when there is none.
		/// </summary>
		private IPAddress FirstIPv4ForHostname(Uri uri)
		{
			DefaultLog.Trace();
			if (!IPAddress.TryParse(uri.DnsSafeHost, out var ip))
			{
				ip = Dns.GetHostEntry(uri.DnsSafeHost).AddressList
					.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
				if (ip == null)
				{
					throw new ArgumentOutOfRangeException(nameof(Uri));
				}
			}

			return ip;
		}

		// to be overriden to handle actual connectivity
		protected abstract void HandleConnect();

		IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

	    /// <summary>
	    /// Both events are manual-reset and nothing here resets them, so once set they stay set for
	    /// the object's lifetime.
	    /// </summary>
	    private readonly ManualResetEvent _connectedEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _terminationEvent = new ManualResetEvent(false);

		protected NetworkStreamProvider(Config config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}

			DefaultLog = config.MaybeLog;
			_https = config.Https;

			if (null == config.Uri)
			{
				throw new ArgumentNullException(nameof(Uri));
			}

			_uri = config.Uri;

			// The address is resolved once, here; later Connect calls reuse this endpoint and do
			// not look the host up again.
			var ip = FirstIPv4ForHostname(_uri);

			_ep = new IPEndPoint(ip, _uri.Port);
			_tcpClient = new TcpClient();
			_tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket,
				SocketOptionName.KeepAlive, true);
		}

        protected bool Connect(int timeoutMs = _ConnectTimeoutMs)
        {
            _tcpClient.BeginConnect(_ep.Address, _ep.Port, HandleConnectImpl, this);
            // Waits for the stream, TLS included, not just the TCP connection; a failed attempt
            // ends the wait at once.
            if (0 == WaitHandle.WaitAny(new WaitHandle[] { _connectedEvent, _terminationEvent }, timeoutMs))
            {
				return true;
            }
            Terminate();
            return false;
        }

		/// <summary>
		/// Runs on the thread that completes BeginConnect; _connectedEvent is set before
		/// HandleConnect, so Connect can return true while HandleConnect still runs, and an
		/// exception from HandleConnect still reaches the catch.
		/// </summary>
		private void HandleConnectImpl(IAsyncResult iar)
		{
			try
			{
				_tcpClient.EndConnect(iar);
				_localEndPoint = _tcpClient.Client.LocalEndPoint;
				_remoteEndPoint = _tcpClient.Client.RemoteEndPoint;
				DefaultLog.Debug($"connected {this}");
				Stream stream = null;
				if (_https)
				{
					var sslStream = new SslStream(_tcpClient.GetStream(), false);
					// The certificate is checked against the URI's host; no client certificates
					// are sent and revocation is not checked.
					sslStream.AuthenticateAsClient(_uri.DnsSafeHost, null, SslProtocols.Tls12, false);
					stream = sslStream;
				}
				else
				{
					stream = _tcpClient.GetStream();
				}

				NetworkStream = stream;

				_connectedEvent.Set();
				HandleConnect();
			}
			catch (Exception e)
			{
				DefaultLog.Error(e);
				_terminationEvent.Set();
				Terminate();
			}
        }

		/// <summary>
		/// The base version only signals _terminationEvent, which wakes a waiting Connect;
		/// overrides may add cleanup and return an Exception.
		/// </summary>
		protected virtual Exception Terminate()
        {
            _terminationEvent.Set();
            return null;
        }
    }

	/// <summary>
	/// One shared HttpClientManagerImpl, created by the static constructor, serves every caller for
	/// the life of the process.
	/// </summary>
	internal static class HttpClientManager
	{
		private static readonly HttpClientManagerImpl _hcm;

		static HttpClientManager()
		{
			_hcm = new HttpClientManagerImpl(new NullRedirect());
		}

		[Obsolete]
		public static HttpClient GetHttpClientForServer(HttpApiLocation hal, bool replace = false)
		{
			return _hcm.GetHttpClientForServer(hal, replace);
		}
	}

	internal class HttpClientManagerImpl : 
		IDisposable, ISomethingWithGenericLog
	{
		private readonly IGenericLog DefaultLog;
		IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

		private bool _disposed;

		//these allow any legit server certificate
		public HttpClientManagerImpl(IGenericLog gl)
		{
			// These are process-wide ServicePointManager settings, so they apply to every request
			// in the process that uses ServicePointManager, not only to this manager's clients.
			ServicePointManager.ServerCertificateValidationCallback =
		        (sender, cert, chain, sslPolicyErrors) =>
			        sslPolicyErrors == SslPolicyErrors.None;

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			DefaultLog = gl;
        }

        private readonly object _sync = new object();

        private readonly Dictionary<Uri, Dictionary<string, HttpClient>> _items =
	        new Dictionary<Uri, Dictionary<string, HttpClient>>();

		/// <summary>
		/// Returns the cached client for this URI and credentials, creating one on first use; for
		/// example, two calls with the same location and user return one instance, while
		/// replace=true on the second call returns a new instance and disposes the first.
		/// </summary>
		public HttpClient GetHttpClientForServer(HttpApiLocation hal, bool replace = false)
		{
			var myKey = new Uri(hal.ActualLocation);

			HttpClient hcToReturn = null;
			HttpClient oldHc = null;

			// The key is the user's length, the user and the password, so "ab"+"c" and "a"+"bc" differ.
			var subKey = hal.User?.Length + ":" + hal.User + hal.Password;

			lock (_sync)
			{
				if (_items.ContainsKey(myKey))
				{
					var d = _items[myKey];

					if (d.ContainsKey(subKey))
					{
						if (replace)
						{
							oldHc = d[subKey];
							d[subKey] =
								CreateHttpClientForServer(hal);
						}
						hcToReturn = d[subKey];
					}
					else
					{
						hcToReturn = CreateHttpClientForServer(hal);
						d.Add(subKey, hcToReturn);
					}
				}
				else
				{
					hcToReturn = CreateHttpClientForServer(hal);

					var dict = new Dictionary<string, HttpClient>
					{
						{subKey, hcToReturn}
					};

					_items.Add(myKey, dict);
				}
			}
			// The replaced client is disposed after the lock is released, so disposal never blocks
			// other lookups.
			oldHc?.Dispose();
            return hcToReturn;
		}

		/// <summary>
		/// Builds a client with Digest credentials registered for this URI, no proxy, no timeout,
		/// no Expect: 100-continue handshake, and a version header on every request.
		/// </summary>
		private HttpClient CreateHttpClientForServer(HttpApiLocation hal)
		{
			var myKey = new Uri(hal.ActualLocation);
			var credCache = new CredentialCache
			       {
				       { myKey, "Digest", new NetworkCredential(hal.User, hal.Password, myKey.Host) }
			       };

			var hc = new HttpClient(new WebRequestHandler
				             {
					             Proxy = null, UseProxy = false,
					             Credentials = credCache
				             })
			{
				BaseAddress = myKey
			};

			hc.DefaultRequestHeaders.ExpectContinue = false;
			hc.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

			hc.DefaultRequestHeaders.Add("HttpApi-Request-Version", "1");
			return hc;
		}

		/// <summary>
		/// The dictionary is copied and cleared under the lock, then the clients are disposed
		/// outside it; a second call returns at once.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
				return;

			_disposed = true;

			Dictionary<Uri, Dictionary<string, HttpClient>> oldValues;
			lock (_sync)
			{
				oldValues = new Dictionary<Uri, Dictionary<string, HttpClient>>(_items);
				_items.Clear();
			}

			try
			{
				foreach (var outerPair in oldValues)
				{
					foreach (var innerPair in outerPair.Value)
					{
						innerPair.Value.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				DefaultLog.Error(e);
			}
		}
	}
}
