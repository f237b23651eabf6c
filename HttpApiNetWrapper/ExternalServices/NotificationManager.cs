/*
 * Keeps a continuous multipart HTTP request open to the server and turns each message on it into
 * an event for the host code. Connect reads the response headers, requires HTTP 200, and queues
 * ThreadProc on the thread pool. ThreadProc reads messages until cancellation or the end of the
 * stream. ProcessMultipartMessage parses each message as JSON, creates the matching response
 * object for search, report and action notifications, and raises the handler on a separate task.
 * When the loop ends, OnDisconnected is raised and Terminate cancels the shared token and disposes
 * the request.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper.EmbeddedHelpers;
using static HttpApiNetWrapper.ExternalServices.ExternalService;
using HttpApiNetWrapper.Functional;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;
using ExternalServiceConnectResponse = HttpApiNetWrapper.HttpApiObjects.ExternalService.ExternalServiceConnectResponse;

namespace HttpApiNetWrapper.ExternalServices
{
  internal class NotificationManager : ISomethingWithGenericLog
  {
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes, allocated in Connect as the buffer handed to
    /// GetResponseHeaders.
    /// </summary>
    private const int DefaultReceiveBufferSize = 16 * 1024 * 1024;

    #region Configuration
    public class Config : CanBeConfiguredFromFactory

    {
      /// <summary>
      /// API configuration
      /// </summary>
      public HttpApiConfig ApiConfig;

      /// <summary>
      /// Connection response
      /// </summary>
      public ExternalServiceConnectResponse ConnectResponse;

      /// <param name="apiConfig">The API configuration.</param>
      public void Add(HttpApiConfig apiConfig) { ApiConfig = apiConfig; }

      /// <param name="connectResponse">The connect response.</param>
      public void Add(ExternalServiceConnectResponse connectResponse) { ConnectResponse = connectResponse; }
    }
    #endregion

    #region Events

    #region OnSearch

    internal event AsyncEventHandler<SearchEventArgs> OnSearch;
    #endregion

    #region SearchCancelled

    internal event AsyncEventHandler<SearchCancelledEventArgs> SearchCancelled;
    #endregion

    #region ReportRequest

    internal event AsyncEventHandler<ReportEventArgs> Report;
    internal event AsyncEventHandler<ReportCancelledEventArgs> ReportCancelled;
    #endregion

    #region OnAction

    internal event AsyncEventHandler<ActionEventArgs> OnAction;
    #endregion

    #region OnDisconnect
    internal class DisconnectedEventArgs
    {
      public Exception Exception;
    }

    /// <summary>
    /// Raised by ThreadProc when the read loop ends: with no arguments when the stream ends or
    /// cancellation is seen, and with DisconnectedEventArgs after a failure, whose Exception is
    /// null if the token was already cancelled.
    /// </summary>
    internal event AsyncEventHandler<DisconnectedEventArgs> OnDisconnected;
    #endregion

    #endregion EventImpl

    private readonly HttpApiConfig _apiConfig;
    private readonly string _notificationToken;
    private readonly Uri _uri;
    private readonly ContinuousMultipartRequest _request;
    /// <summary>
    /// True when the server reported a non-zero ServerVersion; handed to each SearchResponse so its
    /// Finish sends a JSON result with a message instead of a bare number.
    /// </summary>
    private readonly bool _messageSupported;

    private readonly IGenericLog DefaultLog;
    IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;

    /// <summary>
    /// Shared by the request, the read loop and the handler tasks; cancelling it in Terminate ends
    /// the loop and lets ThreadProc tell a requested shutdown from a failure.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

    internal NotificationManager(Config cf)
    {
      DefaultLog = cf.MaybeLog;
      _messageSupported = cf.ConnectResponse.ServerVersion != 0;
      _apiConfig = cf.ApiConfig;
      _notificationToken = cf.ConnectResponse.NotificationToken;
      string relPath = $"/clientApi/externalServices/{_apiConfig.ExternalServiceId}/retrieveExternalServiceSearchRequests?token={_notificationToken}";
      _uri = _apiConfig.CreateUri(relPath);
      DefaultLog.Debug($"Connecting {this}");
      _request = new ContinuousMultipartRequest(
        new ContinuousHttpRequest.Config {
          cf.Factory,
          _apiConfig,
          relPath,
          _cancel
        }
      );
      // This only opens the connection; reading the headers and starting the read loop happen in
      // the Connect method, which the caller awaits afterwards.
      _request.Connect(ExternalService.ConnectTimeoutMs);
    }

    public override string ToString()
    {
      return "(NotificationManager) " + _notificationToken;
    }

    /// <param name="unused">The unused.</param>
    private async void ThreadProc(object unused)
    {
      try
      {
        // Cancellation is checked only before each wait, so a stop requested during
        // WaitMultipartMessage is seen only after that call returns or throws.
        while (true)
        {
          // if server terminates connection while we're writing to the socket, we'll get an exception
          if (_cancel.Token.IsCancellationRequested)
            break;

          RawMessage msg = _request.WaitMultipartMessage();

          // this is OK. Session was closed, no more messages from us, so the server had no choice but drop the connection on us
          if (msg == null)
            break;

          try
          {
            // The pooled buffer is returned in the finally even if parsing or dispatch throws, so
            // ProcessMultipartMessage must be done with the bytes before it returns; it decodes
            // them to a string first.
            var bs = BufferHelpers.ExtractNativeBytes(msg.Buffer);
            ProcessMultipartMessage(bs.Data, bs.Size);
          }
          finally
          {
            msg.Buffer.Return();
          }
        }
        await this.InvokeHandlerEx(OnDisconnected);
      }
      catch (Exception ex)
      {
        // A failure after cancellation is taken as the expected result of shutting down: handlers
        // get a null Exception and nothing is logged.
        bool cancelled = _cancel.Token.IsCancellationRequested;
        await this.InvokeHandlerEx(OnDisconnected, new DisconnectedEventArgs { Exception = cancelled ? null : ex });
        if (!cancelled)
          DefaultLog.Debug(ex);
      }
      finally
      {
        // Runs on every exit path, so the token is cancelled and the request disposed even after a
        // normal end of stream.
        Terminate();
      }
    }

    internal async Task Connect()
    {
      DefaultLog.Trace();
      byte[] buf = new byte[DefaultReceiveBufferSize];
      // Waits up to ConnectTimeoutMs for the headers; any status other than 200 throws before the
      // read loop is queued, so no handlers run for a rejected connection.
      var response = await _request.GetResponseHeaders((Bytes)buf, ExternalService.ConnectTimeoutMs);
      var code = (HttpStatusCode)response.StatusCode;
      if (code != HttpStatusCode.OK)
        throw new Exception($"Http code {code}");

      // start waiting for KeepAlive
      DefaultLog.Debug($"Notification manager connected ({_notificationToken.Bold()})");
      ThreadPool.QueueUserWorkItem(ThreadProc);
    }

    internal void Terminate()
    {
      DefaultLog.Debug();
      _cancel.Cancel();
      _request.Dispose();
    }

    /// <param name="data">The data.</param>
    /// <param name="len">The length.</param>
    private void ProcessMultipartMessage(byte[] data, int len)
    {
      string jsonText = Encoding.UTF8.GetString(data, 0, len);
      var notification  = JsonConvert.DeserializeObject<HttpApiObjects.ExternalService.ExternalServiceNotification>(jsonText);
      // The text is parsed twice: first into the base notification to read Type, then into the
      // concrete class for that type.
      if (notification.Type == HttpApiObjects.ExternalService.NotificationKind.Search)
      {
        var searchNotification = JsonConvert.DeserializeObject<SearchRequestNotification>(jsonText);
        // The response is created and connected before the handler runs, with the request's Cookie
        // placed in its URI.
        var searchResponse = new SearchResponse(new SearchResponse.Config { _apiConfig, searchNotification.Request.Cookie, _messageSupported});
        // start in a new thread
#pragma warning disable 4014
        Task.Factory.StartNew(async () => await this.InvokeHandlerEx(OnSearch, new SearchEventArgs{Notification = searchNotification, Response = searchResponse}), _cancel.Token);
#pragma warning restore 4014
      }
      else if (notification.Type == HttpApiObjects.ExternalService.NotificationKind.Report)
      {
        var reportNotification = JsonConvert.DeserializeObject<ReportRequestNotification>(jsonText);
        var reportResponse = new SearchResponse(new SearchResponse.Config { _apiConfig, reportNotification.Request.Cookie, _messageSupported});
        // start in a new thread
#pragma warning disable 4014
        Task.Factory.StartNew(async () => await this.InvokeHandlerEx(Report, new ReportEventArgs{Notification = reportNotification, Response = reportResponse}), _cancel.Token);
      }
      else if (notification.Type == HttpApiObjects.ExternalService.NotificationKind.CancelSearch)
      {
        var cancelNotification = JsonConvert.DeserializeObject<SearchCancelNotification>(jsonText);
        // start in a new thread
#pragma warning disable 4014
        Task.Factory.StartNew(async () => await this.InvokeHandlerEx(SearchCancelled, new SearchCancelledEventArgs{Notification = cancelNotification}), _cancel.Token);
      }
      else if (notification.Type == HttpApiObjects.ExternalService.NotificationKind.Action)
      {
        var actionConfig = JsonConvert.DeserializeObject<HttpApiObjects.ExternalService.ActionRequestNotification>(jsonText);
        var actionResponse = new ActionResponse(new ActionResponse.Config { _apiConfig, actionConfig.Request.Cookie });
        // start in a new thread
#pragma warning disable 4014
        Task.Factory.StartNew(async () => await this.InvokeHandlerEx(OnAction, new ActionEventArgs{Notification = actionConfig, Response = actionResponse}), _cancel.Token);
      }
      else
      {
        // Unknown types are logged and dropped, and the loop goes on to the next message.
        DefaultLog.Debug($"Notification not handled - {notification.Type}");
      }
    }

    /// <summary>
    /// Setting the events to null detaches all subscribers at once; it does not cancel or close the
    /// connection, which Terminate does.
    /// </summary>
    internal void Unsubscribe()
    {
      DefaultLog.Trace();
      OnSearch = null;
      SearchCancelled = null;
      Report = null;
      ReportCancelled = null;
      OnAction = null;
      OnDisconnected = null;
    }
  }
}
