// Stand-in for the VALRELIO runtime that the serialization library runs in: logging, the
// runtime exception and date utilities, with only the members the library calls.
using System;
using System.Diagnostics;

namespace VALRELIO.Runtime.Common.Logging
{
    public enum LogLevel
    {
        Error,
        ERROR = Error
    }

    public interface IGTPLog
    {
        void WriteTraceLog(LogLevel level, string message);
    }

    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger<T>()
        {
            return new TraceLog(typeof(T).FullName);
        }

        /// <summary>
        /// Writes each message to System.Diagnostics.Trace under the logger's name.
        /// </summary>
        private class TraceLog : IGTPLog
        {
            private readonly string name;

            public TraceLog(string name)
            {
                this.name = name;
            }

            public void WriteTraceLog(LogLevel level, string message)
            {
                Trace.WriteLine(level + " " + name + ": " + message);
            }
        }
    }
}

namespace VALRELIO.Runtime.Common
{
    /// <summary>
    /// Coded runtime error: the message is the prefix, the error code and the parameters.
    /// </summary>
    public abstract class VALRELIORuntimeException : Exception
    {
        private readonly string errorCode;
        private readonly object[] parameters;

        protected abstract string ErrorCodePrefix { get; }

        protected VALRELIORuntimeException(string errorCode, params object[] parameters)
            : this((Exception)null, errorCode, parameters)
        {
        }

        protected VALRELIORuntimeException(Exception innerException, string errorCode, params object[] parameters)
            : base(errorCode, innerException)
        {
            this.errorCode = errorCode;
            this.parameters = parameters;
        }

        public override string Message
        {
            get
            {
                string message = ErrorCodePrefix + errorCode;
                if (parameters != null && parameters.Length > 0)
                    message += " [" + string.Join(", ", parameters) + "]";
                return message;
            }
        }
    }

    public static class DateTimeUtils
    {
        /// <summary>
        /// A local time is converted to UTC; a time of unspecified kind is taken as UTC already.
        /// </summary>
        public static DateTime ConvertToUtcTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                return time.ToUniversalTime();
            return DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}

// The library imports these namespaces without using a type from them; each only has to exist.
namespace VALRELIO.Runtime.Common.Assert
{
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.Common.Exceptions
{
    internal static class NamespaceMarker
    {
    }
}

namespace VALRELIO.Runtime.Common.Utils
{
    internal static class NamespaceMarker
    {
    }
}
