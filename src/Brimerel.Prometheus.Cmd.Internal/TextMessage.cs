using System;
using System.Net;
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Internal
{
    /// <summary>
    /// A log or status message. Each core server handles the messages of its own origin and the
    /// service-wide ones (log file, event log, clients).
    /// </summary>
    public class TextMessage : ServiceCommand
    {
        public TextMessage(IOrigin origin, string message, MessageClass messageClass)
            : this(origin, message, messageClass, null)
        {
        }

        public TextMessage(IOrigin origin, string message, MessageClass messageClass, Exception exception)
            : base(origin)
        {
            m_message = message;
            m_class = messageClass;
            m_exception = exception;
            m_callerInfo = CallerInfo.Current;
        }

        /// <summary>
        /// Register an event handler, which is fired when a TextMessage is fired.
        /// </summary>
        public static event TextMessageEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        public override void Fire()
        {
            DebugFire();
            TextMessageEventHandler handler = m_handler;
            if (handler != null)
            {
                handler(this, new TextMessageEventArgs(this));
            }
        }

        public override void Revealed()
        {
        }

        public override string DebugDescription
        {
            get { return GetType().Name + "[" + Id + ", " + m_class + ": " + m_message + "]"; }
        }

        /// <summary>
        /// The text of the message.
        /// </summary>
        public string Message
        {
            get { return m_message; }
        }

        /// <summary>
        /// The class of the message, including its flags.
        /// </summary>
        public MessageClass Class
        {
            get { return m_class; }
        }

        /// <summary>
        /// The class of the message without flags, as one of the categories a log shows:
        /// Silent, FinestDetailed, Logging, Info, IncorrectOperation, Error or Fatal.
        /// </summary>
        public MessageClass VisibleClass
        {
            get
            {
                MessageClass level = (MessageClass)((int)m_class & 0xFF);
                switch (level)
                {
                    case MessageClass.Silent:
                    case MessageClass.FinestDetailed:
                    case MessageClass.Fatal:
                        return level;
                    case MessageClass.Detailed:
                    case MessageClass.Debug:
                    case MessageClass.Logging:
                    case MessageClass.Support:
                        return MessageClass.Logging;
                    case MessageClass.Warning:
                    case MessageClass.IncorrectOperation:
                        return MessageClass.IncorrectOperation;
                    case MessageClass.Error:
                    case MessageClass.Critical:
                    case MessageClass.ImportantFatal:
                        return MessageClass.Error;
                    default:
                        return MessageClass.Info;
                }
            }
        }

        /// <summary>
        /// The exception that caused the message, or null.
        /// </summary>
        public Exception Exception
        {
            get { return m_exception; }
        }

        /// <summary>
        /// Who caused the message; this program unless set.
        /// </summary>
        public CallerInfo CallerInfo
        {
            get { return m_callerInfo; }
            set { m_callerInfo = value ?? CallerInfo.Current; }
        }

        /// <summary>
        /// The network partner the message came from, if not a connection.
        /// </summary>
        public IPEndPoint Endpoint { get; set; }

        /// <summary>
        /// Whether the instrument wrote the text.
        /// </summary>
        public bool InstrumentGenerated { get; set; }

        /// <summary>
        /// An empty message is not written to the local log.
        /// </summary>
        public bool DontPublish
        {
            get { return string.IsNullOrEmpty(m_message); }
        }

        private static event TextMessageEventHandler m_handler;
        private readonly string m_message;
        private readonly MessageClass m_class;
        private readonly Exception m_exception;
        private CallerInfo m_callerInfo;
    }

    /// <summary>
    /// Event arguments transferred by a TextMessage event handler
    /// </summary>
    public class TextMessageEventArgs : EventArgs
    {
        public TextMessageEventArgs(TextMessage command)
        {
            m_command = command;
        }

        public TextMessage Command
        {
            get { return m_command; }
        }

        private readonly TextMessage m_command;
    }

    /// <summary>
    /// Represents the method that handles TextMessage events.
    /// </summary>
    public delegate void TextMessageEventHandler(object sender, TextMessageEventArgs e);
}
