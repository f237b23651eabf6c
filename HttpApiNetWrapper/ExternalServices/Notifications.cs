/*
 * Defines the JSON shapes that NotificationManager deserializes into once it has read the Type
 * field: search cancel, search request and report request. Each carries a Request whose Cookie
 * ties it to its response. Search and report requests give their time range in two ways. FromTime
 * and ToTime use the Unix millisecond timestamp when it is present, and otherwise the OLE
 * Automation date.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using HttpApiNetWrapper.EmbeddedHelpers;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;

#pragma warning disable 649

namespace HttpApiNetWrapper.ExternalServices
{
  #region Notifications

  /// <summary>
  /// Search notification
  /// </summary>
  public class SearchCancelNotification : ExternalServiceNotification
  {
    public CancelRequest Request { get; set; }

    public class CancelRequest
    {
      public int Cookie { get; set; }
    }
  }

  /// <summary>
  /// Search request notification
  /// </summary>
  public class SearchRequestNotification : ExternalServiceNotification
  {
    public SearchRequest Request { get; set; }

    public class SearchRequest : ISearchRequest
    {
      public int Cookie { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public double From { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public double Till { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long? FromTs { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long? TillTs { get; set; }

      /// <summary>
      /// Criteria is declared as an interface list, so the converter supplies CriteriaImpl as the
      /// concrete type during deserialization.
      /// </summary>
      [JsonConverter(typeof(JsonInterfaceListHelper<CriteriaImpl, ISearchCriteria>))]
      public IEnumerable<ISearchCriteria> Criteria { get; set; }

      public IEnumerable<uint> Targets { get; set; }

      /// <summary>
      /// Example: FromTs null and From 45000.5 yields 12:00 on OA day 45000; FromTs 0 yields the
      /// start of the Unix epoch, whatever From holds.
      /// </summary>
      public System.DateTime FromTime => FromTs == null ? System.DateTime.FromOADate(From) : FromTs.Value.DateTime_From_UnixTimestamp_Milliseconds();
      public System.DateTime ToTime => TillTs == null ? System.DateTime.FromOADate(Till) : TillTs.Value.DateTime_From_UnixTimestamp_Milliseconds();

      /// <summary>
      /// A null Criteria counts as 0; the format shows month, day and time to milliseconds, without
      /// the year.
      /// </summary>
      public override string ToString()
          => $"{Cookie}/{Criteria?.Count() ?? 0} - {FromTime:MM-ddTHH:mm:ss.fff}~{ToTime:MM-ddTHH:mm:ss.fff}";

    }

    public class CriteriaImpl : ISearchCriteria
    {
      public string Name { get; set; }
      public IEnumerable<string> Values { get; set; }

      public override string ToString()
          => $"{Name} ({Values.Count()} values)";
    }

    public override string ToString()
      => $"Type: {Type}, {Request}";
  }

  /// <summary>
  /// Report request notification
  /// </summary>
  public class ReportRequestNotification : ExternalServiceNotification
  {
    /// <summary>
    /// Days combine by OR, so Monday | Friday = 2 | 32 = 34 in DayMask.
    /// </summary>
    [System.Flags]
    public enum Day
    {
      Sunday = 1,
      Monday = 2,
      Tuesday = 4,
      Wednesday = 8,
      Thursday = 16,
      Friday = 32,
      Saturday = 64
    }

    /// <summary>
    /// A missing Interval keeps the default value 0, which is Invalid.
    /// </summary>
    public enum GroupingInterval
    {
      Invalid = 0,
      Minute = 1,
      Hour = 2,
      Day = 3,
      Week = 4,
      Month = 5,
      All = 6,
      DayOfWeek = 7,
      HourOfDay = 8,
      DayOfMonth = 9,
      MonthOfYear = 10
    }

    public ReportRequest Request { get; set; }

    public class ReportRequest : IReportRequest
    {
      public int Cookie { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public double From { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public double Till { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long? FromTs { get; set; }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public long? TillTs { get; set; }

      public IEnumerable<uint> Targets { get; set; }
      public GroupingInterval Interval { get; set; }
      public Day DayMask { get; set; }
      public string Config { get; set; }

      /// <summary>
      /// Same rule as in SearchRequest: when the millisecond timestamp is present, it takes
      /// precedence over the OA date.
      /// </summary>
      public System.DateTime FromTime => FromTs == null ? System.DateTime.FromOADate(From) : FromTs.Value.DateTime_From_UnixTimestamp_Milliseconds();
      public System.DateTime ToTime => TillTs == null ? System.DateTime.FromOADate(Till) : TillTs.Value.DateTime_From_UnixTimestamp_Milliseconds();

      public override string ToString()
          => $"{Cookie} - {FromTime:MM-ddTHH:mm:ss.fff}~{ToTime:MM-ddTHH:mm:ss.fff}";
    }

    public override string ToString()
      => $"Type: {Type}, {Request}";
  }
  #endregion
}
