/*
 * Sends the reply to one search or report request over a push connection. The constructor opens it
 * to pushExternalServiceSearchRequestResponse with the request's cookie. Results can be sent any
 * number of times, as one event, one array or one raw string per multipart message. Finish then
 * sends the final status and terminates the connection, so it must be called last.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using HttpApiNetWrapper.Functional;

namespace HttpApiNetWrapper.ExternalServices
{
  public class SearchResponse : ISomethingWithGenericLog
  {
    public class Config : CanBeConfiguredFromFactory
    {
      /// <summary>
      /// The API configuration
      /// </summary>
      public HttpApiConfig ApiConfig;

      /// <summary>
      /// The search response cookie
      /// </summary>
      public int SearchResponseCookie;

      /// <summary>
      /// Set from a non-zero server version; decides the format of the final status in Finish.
      /// </summary>
      public bool MessageSupported;

      /// <param name="apiConfig">The API configuration.</param>
      public void Add(HttpApiConfig apiConfig) { ApiConfig = apiConfig; }

      /// <param name="searchResponseCookie">The search response cookie.</param>
      public void Add(int searchResponseCookie) { SearchResponseCookie = searchResponseCookie; }

      /// <param name="messageSupported">if set to <c>true</c> [message supported].</param>
      public void Add(bool messageSupported) { MessageSupported = messageSupported; }
    }

    private readonly int _searchResponseCookie;
    private readonly HttpMultipartPushRequestImpl _request;
    private readonly Uri _uri;
    private readonly HttpApiConfig _apiConfig;
    private readonly bool _messageSupported;
    private readonly IGenericLog DefaultLog;
    IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

    /// <summary>
    /// Starts a response to the server
    /// </summary>
    /// <param name="cf">Configuration data</param>
    public SearchResponse(Config cf)
    {
      DefaultLog = cf.MaybeLog;
      _apiConfig = cf.ApiConfig;
      _searchResponseCookie = cf.SearchResponseCookie;
      _messageSupported = cf.MessageSupported;

      DefaultLog.Debug($"Starting response ..");
      _uri = new Uri($"{_apiConfig.ExternalServiceInstanceUri}/pushExternalServiceSearchRequestResponse?cookie={_searchResponseCookie}");
      _request = new HttpMultipartPushRequestImpl(DefaultLog, _uri);
      _request.Connect(ExternalService.ConnectTimeoutMs);
    }

    /// <summary>
    /// Pushes the response on the server
    /// </summary>
    /// <param name="result">The object to push</param>
    public void PushResult(EventDataImpl result)
    {
      _request.SendMultipartMessage(result.Serialize());
    }

    public void PushResults(IEnumerable<EventDataImpl> results)
    {
      // Wraps the sequence in an object, so the message body is {"ResultArray": [...]} and not a
      // bare array.
      var r = new { ResultArray = results };
      _request.SendMultipartMessage(Newtonsoft.Json.JsonConvert.SerializeObject(r));
    }

    /// <summary>
    /// Sends the string as given, with no serialization.
    /// </summary>
    public void PushData(string data)
    {
      _request.SendMultipartMessage(data);
    }

    public void Finish(int result = 0, string message = "")
    {
      DefaultLog.Debug($"Ending response: {result} ({message})");
      // Example: result 2 with message null sends {"Result": 2, "Message": "" }; without message
      // support only the text 2 is sent and the message is dropped. The message goes through
      // JsonConvert, so any quotes in it are escaped.
      if (_messageSupported)
        _request.BeginSendText($"{{\"Result\": {result}, \"Message\": {JsonConvert.SerializeObject(message ?? string.Empty)} }}");
      else
        _request.BeginSendText($"{result}");
      _request.Terminate();
    }
  }
}
