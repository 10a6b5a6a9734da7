using System;
using System.Windows.Forms;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// The button the user pressed in a message box.
    /// </summary>
    [Serializable]
    public class DialogResultReply : ServicedCommand
    {
        public DialogResultReply(DialogResult result)
        {
            m_result = result;
        }

        public DialogResult Result
        {
            get { return m_result; }
        }

        private readonly DialogResult m_result;
    }
}
