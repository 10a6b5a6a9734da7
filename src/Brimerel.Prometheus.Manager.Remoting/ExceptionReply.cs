/*
 * Wraps a failed command's exception in a serializable reply, copying the exception's full type
 * name and message into fields when the reply is built.
 */
using System;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// A command failed with an exception; its type name and message travel as text as well.
    /// </summary>
    [Serializable]
    public class ExceptionReply : ServicedCommand
    {
        public ExceptionReply(Exception exception)
        {
            m_exception = exception;
            // Requires a non-null exception; a null one throws here.
            m_typeName = exception.GetType().FullName;
            m_message = exception.Message;
        }

        public Exception Exception
        {
            get { return m_exception; }
        }

        public string TypeName
        {
            get { return m_typeName; }
        }

        public string Message
        {
            get { return m_message; }
        }

        /// <summary>
        /// Gives, for example, "ExceptionReply[System.TimeoutException: msg]", built from the
        /// copied strings and not from the exception.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "[" + m_typeName + ": " + m_message + "]";
        }

        private readonly Exception m_exception;
        private readonly string m_typeName;
        private readonly string m_message;
    }
}
