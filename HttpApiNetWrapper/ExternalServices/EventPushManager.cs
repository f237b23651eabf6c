/*
 * Holds one long-lived push connection for sending external service events to the server. The
 * constructor copies the API configuration and push token from its Config. It builds a
 * pushExternalServiceEvents URI that carries the token as a query parameter, and connects at once.
 * Each PushEvent serializes one event and sends it as one multipart message on that same
 * connection, and Terminate closes the connection.
 */
using System;
using System.Diagnostics;
using HttpApiNetWrapper.ExternalServices;
using HttpApiNetWrapper.Functional;

namespace HttpApiNetWrapper.ExternalServices
{
  internal class EventPushManager : ISomethingWithGenericLog
  {
    public class Config : CanBeConfiguredFromFactory
    {
      /// <summary>
      /// The API configuration
      /// </summary>
      public HttpApiConfig ApiConfig;

      /// <summary>
      /// The push token
      /// </summary>
      public string PushToken;

      /// <param name="apiConfig">The API configuration.</param>
      public void Add(HttpApiConfig apiConfig) { ApiConfig = apiConfig; }

      /// <param name="pushToken">The push token.</param>
      public void Add(string pushToken) { PushToken = pushToken; }
    }

    private readonly string _pushToken;
    private readonly HttpMultipartPushRequestImpl _request;
    private readonly Uri _uri;
    private readonly HttpApiConfig _apiConfig;
    private readonly IGenericLog DefaultLog;
    IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

    /// <summary>
    /// The connection is opened inside the constructor, so PushEvent can be called right after
    /// construction without a separate connect step.
    /// </summary>
    public EventPushManager(Config cf)
    {
      DefaultLog = cf.MaybeLog;
      DefaultLog.Debug();
      _apiConfig = cf.ApiConfig;
      _pushToken = cf.PushToken;

      DefaultLog.Debug($"Starting event push connection ({_apiConfig.Location} / {_pushToken.Bold()} ..");
      _uri = new Uri($"{_apiConfig.ExternalServiceInstanceUri}/pushExternalServiceEvents?token={_pushToken}");
      _request = new HttpMultipartPushRequestImpl(DefaultLog, _uri);
      _request.Connect(ExternalService.ConnectTimeoutMs);
    }

    public void PushEvent(EventDataImpl edi)
    {
      _request.SendMultipartMessage(edi.Serialize());
    }

    public void Terminate()
    {
      DefaultLog.Debug($"Stopping event push connection ({_apiConfig.Location.Bold()}) ..");
      _request.Terminate();
    }
  }
}
