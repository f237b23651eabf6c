/*
 * Small static helpers, mostly extension methods, for null-tolerant case-insensitive comparison,
 * turning sequences into arrays, unwrapping nested exceptions, invariant-culture formatting, and
 * joining, splitting and indenting text. The string helpers build on each other: Indent splits
 * with S, prefixes each line through W and rejoins with J.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.CompilerServices;
using HttpApiNetWrapper.Functional;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HttpApiNetWrapper
{
    public static class Helpers
    {
        public static bool CompareNoCase(string a, string b)
        {
            // Two nulls compare equal, and a null against any string is unequal.
            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            return String.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        public static T[] Enumerate<T>(this IEnumerable<T> e)
        {
            // An array is returned as the same instance, so the caller shares it; any other
            // sequence is enumerated once into a new array.
            return e as T[] ?? e.ToArray();
        }


        public static Exception MostInnerException(this Exception ex)
        {
            // Goes at most three InnerException levels deep: for a chain A→B→C→D→E it returns D,
            // not E, and a null ex yields null.
            return ex?.InnerException?.InnerException?.InnerException ?? ex?.InnerException?.InnerException ??
                   ex?.InnerException ?? ex;
        }


        public static string W(this string format, params object[] args)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }


        #region String related methods

        public static string J(this IEnumerable<string> srcs)
        {
            // Binds to the object overload through covariance, so the elements are joined with a
            // bare line feed.
            return srcs.J("\n");
        }


        public static string J(this IEnumerable<object> srcs, string sep)
        {
            return string.Join(sep, srcs);
        }


        public static string[] S(this string src)
        {
            return src.S(remove_empty: false);
        }
        public static string[] S(this string src, bool remove_empty)
        {
            return src.S(new string[] { "\r\n", "\n" }, remove_empty);
        }
        public static string[] S(this string src, string[] sep, bool remove_empty)
        {
            return src.Split(sep, remove_empty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
        }


        public static string Indent(this string src, string prefix)
        {
            return src.Indent(prefix, false);
        }
        public static string Indent(this string src, string prefix, bool remove_empty_lines)
        {
            // Lines are rejoined with Environment.NewLine, so "a\nb".Indent("> ") gives "> a" and
            // "> b" joined by the platform line ending.
            return src.S(remove_empty_lines).Select(s => "{0}{1}".W(prefix, s)).ToArray().J(Environment.NewLine);
        }


        [Obsolete]
        public static HttpClient CreateHttpClientForServer(HttpApiLocation lcf)
        {
            return HttpClientManager.GetHttpClientForServer(lcf, false);
        }
        #endregion
    }
}
