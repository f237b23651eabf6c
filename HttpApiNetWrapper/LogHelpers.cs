/*
 * Helpers for log text and log targets. LF2 and F build prefixes from the calling member, file and
 * line filled in at the call site, so callers pass at most an instance or a message. LogExtensions
 * adds a file-and-line suffix and argument-free Trace and Debug calls. NullRedirect and
 * NLogRedirect are the two IGenericLog targets, one dropping every entry and one passing each to
 * NLog.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// Builds log line prefixes from the calling member, like "Stream.cs:57 Start()".
    /// </summary>
    public static class LF2
    {
        /// <summary>
        /// Path.GetFileName keeps only the last part of the caller's path, so folders never appear
        /// in the prefix.
        /// </summary>
        static string Where(string member, string file, int line) => $"{Path.GetFileName(file)}:{line} {member}()";

        public static string Func([CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => Where(member, file, line);

        public static string Func<T>(T instance, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{Where(member, file, line)} {instance}";

        public static string Func(object instance, int depth, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{Where(member, file, line)} {instance}";

        public static string Func_(string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{Where(member, file, line)} {message}";

        /// <summary>
        /// Instance and message are split by a colon, as in "A.cs:9 Run() ServerMonitor x: session
        /// dropped".
        /// </summary>
        public static string Func_<T>(T instance, string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{Where(member, file, line)} {instance}: {message}";

        public static string Func_(object instance, int depth, string message, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{Where(member, file, line)} {instance}: {message}";
    }

    public static class F
    {
        /// <summary>
        /// Called from Start this gives "Start()"; F.Func("ok") from there gives "Start(): ok".
        /// </summary>
        public static string M([CallerMemberName] string member = "") => member + "()";

        public static string Func(string message, [CallerMemberName] string member = "") => $"{member}(): {message}";
    }

    public static class C
    {
        /// <summary>
        /// Marks a value in log text (bold on an ANSI terminal when Vms.Client's colours are on);
        /// here plain.
        /// </summary>
        public static string Bold(this object s) => $"{s}";
    }

    public static class LogExtensions
    {
        /// <summary>
        /// Appends where the message was made (file and line).
        /// </summary>
        public static string WithDLH(this string s, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            => $"{s} ({Path.GetFileName(file)}:{line})";

        /// <summary>
        /// A call with no argument reaches this extension and logs the calling member as
        /// "Member()"; Debug below works the same.
        /// </summary>
        public static void Trace(this IGenericLog log, [CallerMemberName] string member = "") => log.Trace(member + "()");

        public static void Debug(this IGenericLog log, [CallerMemberName] string member = "") => log.Debug(member + "()");
    }

    /// <summary>
    /// A log that discards everything.
    /// </summary>
    public class NullRedirect : IGenericLog
    {
        public void Trace(string s) { }
        public void Debug(string s) { }
        public void Info(string s) { }
        public void Warn(string s) { }
        public void Error(string s) { }
        public void Fatal(string s) { }
        public void Trace(Exception e) { }
        public void Debug(Exception e) { }
        public void Info(Exception e) { }
        public void Warn(Exception e) { }
        public void Error(Exception e) { }
        public void Fatal(Exception e) { }
    }

    /// <summary>
    /// Writes to the NLog logger of the given name.
    /// </summary>
    public class NLogRedirect : IGenericLog
    {
        /// <summary>
        /// Looked up once per redirect by name; every call is forwarded unchanged, so NLog's
        /// configuration decides which levels are written.
        /// </summary>
        private readonly NLog.Logger _log;

        public NLogRedirect(string name)
        {
            _log = NLog.LogManager.GetLogger(name);
        }

        public void Trace(string s) => _log.Trace(s);
        public void Debug(string s) => _log.Debug(s);
        public void Info(string s) => _log.Info(s);
        public void Warn(string s) => _log.Warn(s);
        public void Error(string s) => _log.Error(s);
        public void Fatal(string s) => _log.Fatal(s);
        public void Trace(Exception e) => _log.Trace(e);
        public void Debug(Exception e) => _log.Debug(e);
        public void Info(Exception e) => _log.Info(e);
        public void Warn(Exception e) => _log.Warn(e);
        public void Error(Exception e) => _log.Error(e);
        public void Fatal(Exception e) => _log.Fatal(e);
    }
}
