using System;
using System.Diagnostics;

namespace HttpApiNetWrapper.ExternalServices
{
  /// <summary>
  /// Streams the outcome of one action request back to the server; the cookie in the URI ties every
  /// pushed message to the request that carried it.
  /// </summary>
  public class ActionResponse : ISomethingWithGenericLog
  {
    public class Config : CanBeConfiguredFromFactory
    {
      /// <summary>
      /// Gets the API configuration.
      /// </summary>
      /// <value>The API configuration.</value>
      public HttpApiConfig ApiConfig { get; private set; }

      /// <summary>
      /// Gets the action response cookie.
      /// </summary>
      /// <value>The action response cookie.</value>
      public int ActionResponseCookie { get; private set; }

      /// <param name="apiConfig">The API configuration.</param>
      public void Add(HttpApiConfig apiConfig) { ApiConfig = apiConfig; }

      /// <param name="actionResponseCookie">The action response cookie.</param>
      public void Add(int actionResponseCookie) { ActionResponseCookie = actionResponseCookie; }
    }

    private readonly int _actionResponseCookie;
    private readonly Functional.HttpMultipartPushRequestImpl _request;
    private readonly Uri _uri;

    private readonly HttpApiConfig _apiConfig;
    private readonly IGenericLog DefaultLog;
    IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

    /// <summary>
    /// Starts a response to the server
    /// </summary>
    /// <param name="cf">Configuration data</param>
    public ActionResponse(Config cf)
    {
      DefaultLog = cf.MaybeLog;
      _apiConfig = cf.ApiConfig;
      _actionResponseCookie = cf.ActionResponseCookie;

      DefaultLog.Debug($"Starting response ..");
      // The cookie is the only link between this push connection and the action notification, so
      // it must match the cookie the server sent.
      _uri = new Uri($"{_apiConfig.ExternalServiceInstanceUri}/pushActionRequestResponse?cookie={_actionResponseCookie}");
      _request = new Functional.HttpMultipartPushRequestImpl(DefaultLog, _uri);
      // Connects in the constructor, so building an instance opens a connection immediately; 15000
      // is passed as the connect timeout.
      _request.Connect(ExternalService.ConnectTimeoutMs);
    }

    /// <summary>
    /// Pushes the response on the server
    /// </summary>
    /// <param name="result">The object to push</param>
    public void PushResult(EventDataImpl result)
    {
      DefaultLog.Trace();
      _request.SendMultipartMessage(result.Serialize());
    }

    /// <summary>
    /// Finishes this instance.
    /// </summary>
    public void Finish()
    {
      DefaultLog.Debug($"Ending response ..");
      // The text "0" is sent as the closing status before the connection is terminated;
      // terminating first would leave no channel for it.
      _request.BeginSendText("0");
      _request.Terminate();
    }
  }
}
