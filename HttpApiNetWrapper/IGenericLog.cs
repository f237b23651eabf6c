/*
 * Declares a logging sink with six levels from Trace to Fatal, each taking either a message string
 * or an exception.
 */
using System;

namespace HttpApiNetWrapper
{
    public interface IGenericLog
    {
        void Trace(string s);
        void Debug(string s);
        void Info(string s);
        void Warn(string s);
        void Error(string s);
        void Fatal(string s);

        void Trace(Exception e);
        void Debug(Exception e);
        void Info(Exception e);
        void Warn(Exception e);
        void Error(Exception e);
        void Fatal(Exception e);
    }
}
