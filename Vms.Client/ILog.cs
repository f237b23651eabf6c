/*
 * Internal logging contract with six severity levels, each taking either a message string or an
 * exception, giving twelve methods in all.
 */
namespace Vms.Client
{
    internal interface ILog
    {
        void Trace(string s);
        void Debug(string s);
        void Info(string s);
        void Warn(string s);
        void Error(string s);
        void Fatal(string s);

        void Trace(System.Exception e);
        void Debug(System.Exception e);
        void Info(System.Exception e);
        void Warn(System.Exception e);
        void Error(System.Exception e);
        void Fatal(System.Exception e);
    }
}
