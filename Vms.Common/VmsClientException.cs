/*
 * Client exceptions share VmsClientExceptionBase, so one catch of the base handles both the
 * ordinary and the critical kind.
 */
using System;

namespace Vms.Common {
    public class VmsClientException : VmsClientExceptionBase {
        public VmsClientException() : base() { }
        public VmsClientException(string message) : base(message) { }
    }

    public class VmsClientExceptionBase : Exception  {
        public VmsClientExceptionBase() : base() { }
        public VmsClientExceptionBase(string message) : base(message) { }
    }

    /// <summary>
    /// Like VmsClientException, this only forwards its message to Exception.
    /// </summary>
    public class VmsClientCriticalException : VmsClientExceptionBase {
        public VmsClientCriticalException() : base() { }
        public VmsClientCriticalException(string message) : base(message) { }
    }
}
