/*
 * Carries a client's start-of-acquisition request: the header text the data server parses, plus
 * tune data, trailer and status log strings, and the request id the reply must repeat. Fire raises
 * two static events in order, pre-evaluation handlers first, so DataServer, which listens there,
 * can open the raw file and set TrueFileName before ordinary handlers see the command.
 * TrueFileName is the only settable member and stays null until a handler sets it. The debug
 * description flattens the multi-line texts onto one line.
 */
using System;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    //-------------------------------------------------------------------------
    class DataStart: BaseCommand
    {
        private string m_initString;
        private string m_tuneData;
        private string m_trailer;
        private string m_statusLog;
        /// <summary>
        /// Kept here rather than passed to the base constructor; DataServer puts it in its
        /// DataReply.
        /// </summary>
        private ulong m_requestId;
        private string m_trueFileName;

        //---------------------------------------------------------------------
        public DataStart(Connection connection, ulong requestId, string initString, 
                         string tuneData, string trailer, string statusLog)
            : base(connection)
        {
            m_requestId = requestId;
            m_initString = initString;
            m_tuneData = tuneData;
            m_trailer = trailer;
            m_statusLog = statusLog;
        }
        
        //---------------------------------------------------------------------
        private static event DataStartEventHandler m_handler;
        /// <summary>
        /// Both events are static, so every subscriber receives every DataStart from any
        /// connection; the two lists are independent, so a handler added to both runs twice.
        /// </summary>
        public static event DataStartEventHandler Handler
        {
            add { m_handler += value; }
            remove { m_handler -= value; }
        }

        //---------------------------------------------------------------------
        private static event DataStartEventHandler m_preEvaluationHandler;
        public static event DataStartEventHandler PreEvaluationHandler
        {
            add { m_preEvaluationHandler += value; }
            remove { m_preEvaluationHandler -= value; }
        }

        //---------------------------------------------------------------------
        public override void Fire()
        {
            // Each event gets its own DataStartEventArgs, but both wrap this same instance, so a
            // value set by a pre-evaluation handler is visible to the later handlers.
            DebugFire();
            if (m_preEvaluationHandler != null) 
			    m_preEvaluationHandler(this, new DataStartEventArgs(this));

            if (m_handler != null) 
			    m_handler(this, new DataStartEventArgs(this));
        }

        //---------------------------------------------------------------------
        public override void Revealed()
        {
            //none
        }

        //---------------------------------------------------------------------
        public override string DebugDescription
        {
            get
            {
                StringBuilder debug = new StringBuilder(256);

                debug.Append(GetType().Name);
                debug.Append('[');

                debug.Append(Id);
                if (NetId != null)
                {
                    debug.Append('n');
                    debug.Append(NetId ?? 0);
                }
                debug.Append(", ");

                if (Connection != null)
                {
                    debug.Append(Connection.DebugString);
                }
                debug.Append(" with ");

                if (InitString != null)
                {
                    // Line breaks are flattened so the description stays on one log line: "\n"
                    // becomes a space and "\r" is removed, so "a\r\nb" prints as "a b".
                    debug.Append(InitString.Replace('\n', ' ').Replace("\r", ""));
                }
                else
                {
                    // A null init string prints as "<null>", while null tune data or a null
                    // trailer simply leaves out its part; the status log is not included at all.
                    debug.Append("<null>");
                }

                if (TuneData != null)
                {
                    debug.Append(", TuneData = ");
                    debug.Append(TuneData.Replace('\n', ' ').Replace("\r", ""));
                }

                if (Trailer != null)
                {
                    debug.Append(", Trailer = ");
                    debug.Append(Trailer.Replace('\n', ' ').Replace("\r", ""));
                }
                debug.Append(']');

                return debug.ToString();
            }
        }

        //---------------------------------------------------------------------
        public ulong RequestId
        {
            get { return m_requestId; }
        }

        //---------------------------------------------------------------------
        public string InitString
        {
            get { return m_initString; }
        }

        //---------------------------------------------------------------------
        public string TuneData
        {
            get { return m_tuneData; }
        }

        //---------------------------------------------------------------------
        public string Trailer
        {
            get { return m_trailer; }
        }

        //---------------------------------------------------------------------
        public string StatusLog
        {
            get { return m_statusLog; }
        }

        //---------------------------------------------------------------------
        public string TrueFileName
        {
            // DataServer sets this to the resolved raw file name or to the name reported for
            // Xcalibur; it stays null when neither could be determined.
            get { return m_trueFileName; }
            set { m_trueFileName = value; }
        }
    }

    //-------------------------------------------------------------------------
    class DataStartEventArgs: EventArgs
    {
        private DataStart m_command;

        //---------------------------------------------------------------------
        public DataStartEventArgs(DataStart command)
        {
            m_command = command;
        }

        //---------------------------------------------------------------------
        public DataStart Command
        {
            get { return m_command; }
        }
    }
}
