/*
 * Carries the text, caption, buttons, icon and default button of a message box as a serializable,
 * read-only command for one instrument; the base class holds the instrument id that routes it.
 */
using System;
using System.Windows.Forms;

namespace Brimerel.Prometheus.Manager.Remoting
{
    /// <summary>
    /// Show a message box on the instrument computer (DialogResultReply).
    /// </summary>
    [Serializable]
    public class ShowMessage : ServicedInstrumentCommand
    {
        /// <summary>
        /// Stores the values as given, without checks, so a null message or caption travels as
        /// null; the id goes to the base class for routing and for ToString.
        /// </summary>
        public ShowMessage(int id, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
            : base(id)
        {
            m_message = message;
            m_caption = caption;
            m_buttons = buttons;
            m_icon = icon;
            m_defaultButton = defaultButton;
        }

        public string Message
        {
            get { return m_message; }
        }

        public string Caption
        {
            get { return m_caption; }
        }

        public MessageBoxButtons Buttons
        {
            get { return m_buttons; }
        }

        public MessageBoxIcon Icon
        {
            get { return m_icon; }
        }

        public MessageBoxDefaultButton DefaultButton
        {
            get { return m_defaultButton; }
        }

        private readonly string m_message;
        private readonly string m_caption;
        private readonly MessageBoxButtons m_buttons;
        private readonly MessageBoxIcon m_icon;
        private readonly MessageBoxDefaultButton m_defaultButton;
    }
}
