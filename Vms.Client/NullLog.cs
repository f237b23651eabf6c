using System;

namespace Vms.Client
{
    /// <summary>
    ///     <para>Null log object, doesn't do any logging</para>
    /// </summary>
    public class NullLog : ILog
    {
        public NullLog()
        {
            // Do nothing
        }

        public void Trace(string s)
        {
            // Do nothing
        }

        public void Debug(string s)
        {
            // Do nothing
        }

        public void Info(string s)
        {
            // Do nothing
        }

        public void Warn(string s)
        {
            // Do nothing
        }

        public void Error(string s)
        {
            // Do nothing
        }

        public void Fatal(string s)
        {
            // Do nothing
        }

        public void Trace(Exception e)
        {
            // Do nothing
        }

        public void Debug(Exception e)
        {
            // Do nothing
        }

        public void Info(Exception e)
        {
            // Do nothing
        }

        public void Warn(Exception e)
        {
            // Do nothing
        }

        public void Error(Exception e)
        {
            // Do nothing
        }

        public void Fatal(Exception e)
        {
            // Do nothing
        }
    }
}
