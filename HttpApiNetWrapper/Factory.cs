/*
 * Builds the library's services from one shared setup. Factory writes itself into each config
 * before passing it to a new ServerMonitor, ExternalService or EventSubscriptionManager, and it
 * owns the HTTP client manager. CanBeConfiguredFromFactory holds an optional factory and log
 * override. Its helpers fall back to a null log or the static HttpClientManager when no factory is
 * set. Disposing Factory disposes its client manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HttpApiNetWrapper.ExternalServices;
using HttpApiNetWrapper.Functional;

namespace HttpApiNetWrapper
{
    public abstract class IFactory
    {
        internal abstract IGenericLog GetLog(string name);
        internal abstract HttpClientManagerImpl GetHttpClientManager();


        public abstract ServerMonitor CreateServerMonitor(ServerMonitor.Config config);
        public abstract ExternalService CreateExternalService(ExternalService.Config config);
        public abstract EventSubscriptionManager CreatEventSubscriptionManager(EventSubscriptionManager.Config config);
    }

    [Serializable()]
    public class CanBeConfiguredFromFactory : IEnumerable
    {
        [NonSerialized()] internal IFactory Factory;

        [NonSerialized()] public IGenericLog OverrideLog = null;

        /// <summary>
        /// Precedence is the explicit override, then the factory's default log, then NullRedirect;
        /// Factory.GetLog never returns null, so NullRedirect is reached only when no factory is
        /// set.
        /// </summary>
        internal IGenericLog MaybeLog => OverrideLog ?? Factory?.GetLog(null) ?? new NullRedirect();
        internal System.Net.Http.HttpClient HttpClientForServer(HttpApiLocation hal)
        {
            // Without a factory, the static HttpClientManager supplies the client, with the same
            // arguments.
            return Factory?.GetHttpClientManager().GetHttpClientForServer(hal, false) ?? HttpClientManager.GetHttpClientForServer(hal, false);
        }

        public void Add(IGenericLog overrideLog)
        {
            OverrideLog = overrideLog;
        }
        public void Add(IFactory factory)
        {
            Factory = factory;
        }

        /// <summary>
        /// IEnumerable makes collection-initializer syntax available for the Add overloads;
        /// actually enumerating throws NotImplementedException.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            throw new NotImplementedException("CanBeConfiguredFromFactory");
        }
    }

    public sealed class Factory : IFactory, IDisposable
    {
        public bool NlogEnabled = false;
        private readonly HttpClientManagerImpl _httpClientManager;


        public Factory()
        {
            // NlogEnabled is still false while the constructor runs, so the manager always
            // receives a NullRedirect, even if NlogEnabled is set afterwards.
            _httpClientManager = new HttpClientManagerImpl(GetLog(null));
        }

        internal override HttpClientManagerImpl GetHttpClientManager()
        {
            return _httpClientManager;
        }

        internal override IGenericLog GetLog(string name)
        {
            // A null name becomes "Default"; while NLog is off, every call returns a new
            // NullRedirect.
            return NlogEnabled ? (IGenericLog) new NLogRedirect(name ?? "Default") : new NullRedirect();
        }
        public override EventSubscriptionManager CreatEventSubscriptionManager(EventSubscriptionManager.Config config)
        {
            // Replaces any factory already in the config, so the created object reaches this
            // instance's log and client manager.
            config.Factory = this;
            return new EventSubscriptionManager(config);
        }

        public override ServerMonitor CreateServerMonitor(ServerMonitor.Config config)
        {
            config.Factory = this;
            return new ServerMonitor(config);
        }

        public override ExternalService CreateExternalService(ExternalService.Config config)
        {
            config.Factory = this;
            return new ExternalService(config);
        }

        private bool _disposed = false;
        public void Dispose()
        {
            // Repeat calls return early, so the manager is disposed only once.
            if (_disposed) return;
            _httpClientManager.Dispose();
            
            _disposed = true;
        }
    }
}
