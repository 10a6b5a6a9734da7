/*
 * Event data for the context-menu request event, carrying only the ControlRequestContextMenu
 * command that raised it.
 */
using System;


namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
{
    class ControlRequestContextMenuEventArgs : EventArgs
    {
        private ControlRequestContextMenu m_command;

        public ControlRequestContextMenuEventArgs(ControlRequestContextMenu command)
        {
            this.m_command = command;
        }

        public ControlRequestContextMenu Command { get { return this.m_command; } }
    }
}
