/*
 * Builds short log prefixes from caller information and wraps text in ANSI colour codes that are
 * emitted only while C.Enabled is true.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace Vms.Client
{
    static class LogFormat
    {
        /// <summary>
        /// The caller attributes let the compiler fill in the calling member, file and line. The
        /// result looks like "Export.cs:57 * StartAsync()".
        /// </summary>
        public static string Func(
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Only the file name part of the path is kept; with colours on, the asterisk is bold
            // and the member name white.
            return $"{Path.GetFileName(sourceFilePath)}:{sourceLineNumber} {C.Bold("*")} {C.White(memberName)}()";
        }

        // Not using .NETs Win32 Console calls (cannot chance code page etc.), stick with ANSI Color codes
        internal static class C
        {
            /// <summary>
            /// Off by default, so every helper returns the text with no escape codes. The flag is
            /// read on each call, so changing it affects only later output.
            /// </summary>
            public static bool Enabled = false;

            static string IfEnabled(string s)
            {
                // Every code passes through here, which is how the single flag switches all of
                // them.
                return Enabled ? s : "";
            }

            /// <summary>
            /// ANSI reset of all attributes.
            /// </summary>
            static string _reset => IfEnabled("\x1B[0m");

            /// <summary>
            /// Each colour code starts with 0; to clear earlier attributes, then sets a foreground
            /// colour from 31 to 37.
            /// </summary>
            static string _red => IfEnabled("\x1B[0;31m");
            static string _green => IfEnabled("\x1B[0;32m");
            static string _yellow => IfEnabled("\x1B[0;33m");
            static string _blue => IfEnabled("\x1B[0;34m");
            static string _magenta => IfEnabled("\x1B[0;35m");
            static string _cyan => IfEnabled("\x1B[0;36m");
            static string _white => IfEnabled("\x1B[0;37m");
            /// <summary>
            /// 0;1 clears attributes and then turns on bold.
            /// </summary>
            static string _bold => IfEnabled("\x1B[0;1m");

            public static string Red(object s)
            {
                // Each wrapper ends with the reset, so the colour does not leak into the text that
                // follows.
                return $"{_red}{s}{_reset}";
            }

            public static string Green(object s)
            {
                return $"{_green}{s}{_reset}";
            }

            public static string Yellow(object s)
            {
                return $"{_yellow}{s}{_reset}";
            }

            public static string Blue(object s)
            {
                return $"{_blue}{s}{_reset}";
            }

            public static string Magenta(object s)
            {
                return $"{_magenta}{s}{_reset}";
            }

            public static string Cyan(object s)
            {
                return $"{_cyan}{s}{_reset}";
            }

            public static string White(object s)
            {
                return $"{_white}{s}{_reset}";
            }

            public static string Bold(object s)
            {
                return $"{_bold}{s}{_reset}";
            }

            public static string None(object s)
            {
                // The reset comes first and nothing follows, ending any style opened before this
                // text.
                return $"{_reset}{s}";
            }
        }
    }
}
