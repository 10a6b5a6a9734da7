/*
 * Connects one service session to the instrument's control tree. The constructor builds five tree
 * subscribers on a single ControlSubscriber and gives the user-role one to a privilege Manager.
 * Connected re-registers that list with the server whenever connections exist. Incoming tree data
 * goes to FilterData, which keeps only items owned by this subscriber and routes each by node to a
 * DataArrived handler. The version handler reads the instrument id and, once per (re)connection,
 * pushes the public name, build and local time back through the version node, while the root
 * handler sends a restart notice until the server accepts it.
 */
namespace Brimerel.Prometheus.Service.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using Brimerel.Prometheus.Cmd;
	using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
	using Brimerel.Prometheus.Cmd.Net.Urgent;
	using Brimerel.Prometheus.Cmd.Internal;
	using Brimerel.Prometheus.Data;
    using Brimerel.Prometheus.IO;
    using Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl;
    using Brimerel.Prometheus.Service.Privileges;

    class CoreApplication : IDisposable
    {
        /// <summary>
        /// Owner identity for every tree subscriber created here; FilterData and FilterStructure
        /// compare incoming items against it to decide which belong to this instance.
        /// </summary>
        private ControlSubscriber m_subscriber;
        private Server m_server;
        /// <summary>
        /// Subscribers handed to the server in Connected; DataArrivedRoot removes the root entry
        /// once its restart notice is accepted, so later registrations leave it out.
        /// </summary>
        private List<ControlTreeSubscriber> m_subscriptions;
        /// <summary>
        /// Direct handles let context-menu calls and the Manager address one node; the console
        /// subscriber exists only inside the list.
        /// </summary>
        private ControlTreeSubscriber m_rootSubscriber;
        private ControlTreeSubscriber m_versionSubscriber;
        private ControlTreeSubscriber m_userRoleSubscriber;
        private ControlTreeSubscriber m_propertiesSubscriber;

        private Manager m_manager;

        /// <summary>
        /// Stays true until the server has accepted the restart notice on the root node.
        /// </summary>
        private bool m_firstConnection = true;
        /// <summary>
        /// When true, the next version data triggers SetPublicName, SetBuildNumber and SetDate; it
        /// starts true and is set again by every Connected call with open connections.
        /// </summary>
        private bool m_reconnect = true;

        /// <summary>
        /// An int rather than a bool so Dispose can test and set it atomically with
        /// Interlocked.Exchange; nonzero means disposed.
        /// </summary>
        private int m_disposed;

        internal CoreApplication(Server server, ControlSubscriber subscriber)
        {
            m_server = server;
            m_subscriber = subscriber;

            // Subscribe to data
            m_subscriptions = new List<ControlTreeSubscriber>();

            // Console data is recognised in FilterData by node, since no field keeps this
            // subscriber.
            m_subscriptions.Add(new ControlTreeSubscriber(m_subscriber, ControlTreeHandle.ConsoleMessage));
            m_versionSubscriber = new ControlTreeSubscriber(m_subscriber, ControlTreeHandle.Version);
            m_subscriptions.Add(m_versionSubscriber);
            m_userRoleSubscriber = new ControlTreeSubscriber(m_subscriber, ControlTreeHandle.UserRole);
            m_subscriptions.Add(m_userRoleSubscriber);
            m_propertiesSubscriber = new ControlTreeSubscriber(m_subscriber, ControlTreeHandle.Properties);
            m_subscriptions.Add(m_propertiesSubscriber);
            m_rootSubscriber = new ControlTreeSubscriber(m_subscriber, ControlTreeHandle.Root);
            m_subscriptions.Add(m_rootSubscriber);

            // Created last because it needs the user-role subscriber already built.
            m_manager = new Manager(m_server, this, m_userRoleSubscriber);
        }

        /// <summary>
        /// Marks the instance disposed and calls Dispose(false), which releases nothing, so the
        /// manager is released only by an explicit Dispose.
        /// </summary>
        ~CoreApplication()
        {
            m_disposed = 1;
            Dispose(false);
        }


        /// <summary>
        /// With true, disposes the manager and swallows any exception from it so the remaining
        /// references are still cleared, then empties the list and drops the server, subscriber and
        /// handles; with false it does nothing.
        /// </summary>
        protected void Dispose(bool disposeEvenManagedStuff)
        {
            if (disposeEvenManagedStuff) {
                if (m_manager != null)
                {
                    try
                    {
                        m_manager.Dispose();
                    }
                    catch
                    {
                    }
                    m_manager = null;
                }

                m_subscriber = null;

                m_server = null;

                if (m_subscriptions != null)
                {
                    m_subscriptions.Clear();
                }
                m_subscriptions = null;
                m_versionSubscriber = null;
                m_userRoleSubscriber = null;
                m_propertiesSubscriber = null;
            }

        }

        public bool Disposed
        {
            get { return m_disposed != 0; }
        }
        /// <summary>
        /// Only the first call cleans up: Interlocked.Exchange returns the previous value, so a
        /// second or concurrent call sees 1 and returns.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref m_disposed, 1) != 0)
                return;
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Takes the current count of instrument-control connections; a positive count arms the
        /// reconnect flag and re-registers the list, zero tells the manager it is disconnected.
        /// </summary>
        internal void Connected(int numberOfIccConnections)
        {
            if (numberOfIccConnections > 0)
            {
                this.m_reconnect = true;
                // Both calls take the same current list, which lacks the root subscriber once its
                // restart notice has been accepted.
                m_server.Unsubscribe(m_subscriptions, CallerInfo.Current);
                m_server.Subscribe(m_subscriptions, CallerInfo.Current);
            }
            else
            {
                m_manager.Connected = false;
            }
        }

        /// <summary>
        /// True only if every structure entry belongs to this instance's subscriber; the first
        /// foreign entry stops the scan with false, and an empty list yields true.
        /// </summary>
        internal bool FilterStructure(ControlStructure controlStructure)
        {
            bool result = true;
            foreach (ControlTreeStructure value in controlStructure.StructureList)
            {
                if (value.Subscriber.Subscriber != m_subscriber)
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Null data, null text, or text that is empty after trimming trailing whitespace produce
        /// no message.
        /// </summary>
        private void DataArrivedConsole(ControlTreeData data)
        {
            if (null == data || null == data.Value)
                return;

            string msg = data.Value.TrimEnd();
            if (string.IsNullOrEmpty(msg))
                return;

            MessageClass messageClass = MessageClass.Information;
            DataStatus status = data.Status;
            // The Text flag requests the high-bit marker; it is honoured and stripped only when
            // the status is not Auto, so the switch sees the bare level.
            bool prefix = ((status != DataStatus.Auto) && ((status & DataStatus.Text) == DataStatus.Text));
            if (status != DataStatus.Auto)
                status &= ~DataStatus.Text;

            // For example Warning with Text becomes Support with 0x80000000 OR-ed in; any status
            // not listed keeps Information.
            switch (status)
            {
                case DataStatus.Fatal:
                    messageClass = MessageClass.Error;
                    break;
                case DataStatus.Critical:
                    messageClass = MessageClass.Critical;
                    break;
                case DataStatus.Exception:
                    messageClass = MessageClass.Warning;
                    break;
                case DataStatus.Error:
                    messageClass = MessageClass.Information;
                    break;
                case DataStatus.Warning:
                    messageClass = MessageClass.Support;
                    break;
                case DataStatus.Information:
                    messageClass = MessageClass.Debug;
                    break;
            }

            if (prefix)
                messageClass |= unchecked((MessageClass)0x80000000);

            TextMessage textMessage = new TextMessage(m_server, msg, messageClass);
            textMessage.CallerInfo = CallerInfo.Instrument;
            textMessage.InstrumentGenerated = true;
            m_server.Queue.Enqueue(textMessage);
        }

        /// <summary>
        /// Sends the server's InstrumentPublicName as the Name item on the version node.
        /// </summary>
        public void SetPublicName()
        {
            ControlTreeContextItem item;

            ControlTreeContextItem.Create("Name", "", "", "", out item);

            // don't allow the client to override the property until an audit event is written
            // when it is actually set by the client
            PropagationContext context = new PropagationContext();
            context.PreferredMessageClass = MessageClass.TrailerExtra;

            m_server.ExecuteContextMenu(m_versionSubscriber, item, m_server.InstrumentPublicName, context, CallerInfo.Current);
        }

        /// <summary>
        /// Sends a fixed build string as the DataSystemBuild item on the version node.
        /// </summary>
        public void SetBuildNumber()
        {
            // Inform the UI about the build
            ControlTreeContextItem item;

            ControlTreeContextItem.Create("DataSystemBuild", "", "", "", out item);

            // don't allow the client to override the property until an audit event is written
            // when it is actually set by the client
            PropagationContext context = new PropagationContext();
            context.PreferredMessageClass = MessageClass.TrailerExtra;

            string textBuildVersion = "2.12.0.3134";
            m_server.ExecuteContextMenu(m_versionSubscriber, item, textBuildVersion, context, CallerInfo.Current);
        }

        /// <summary>
        /// Sends local time as DataSystemTime; fields are comma-separated without padding, so
        /// 9:05:07 ends in ",9,5,7".
        /// </summary>
        public void SetDate()
        {
            // Inform the UI the date of the connection
            ControlTreeContextItem item;
            ControlTreeContextItem.Create("DataSystemTime", "", "", "", out item);

            // don't allow the client to override the property until an audit event is written
            // when it is actually set by the client
            PropagationContext context = new PropagationContext();
            context.PreferredMessageClass = MessageClass.TrailerExtra;

            DateTime now = DateTime.Now;

            string textDate = String.Format("{0},{1},{2},{3},{4},{5}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            m_server.ExecuteContextMenu(m_versionSubscriber, item, textDate, context, CallerInfo.Current);
        }


        private void DataArrivedVersion(ControlTreeData data)
        {
            if (null == data ||
                null == data.Value)
                return;

            string[] fields = (data.Value ?? "").Split(new Char[] { ';' });

            // Needs at least five ';'-separated fields; the first is parsed as bare hexadecimal,
            // so "1A2B;a;b;c;d" gives 6699, while a 0x prefix or bad text leaves the id unchanged.
            if (fields.Length >= 5)
            {
                long id;
                if (long.TryParse(fields[0], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out id))
                {
                    // Zero, negative values and anything at or above 0xffffffffffff are ignored.
                    if (id > 0 && id < 0xffffffffffff)
                        m_manager.Id = id;
                }
            }

            // Clearing the flag first makes the three setters run once per arming; Connected
            // re-arms it.
            if (m_reconnect)
            {
                m_reconnect = false;
                SetPublicName();
                SetBuildNumber();
                SetDate();
            }
        }

        /// <summary>
        /// A null value is passed on as an empty string rather than ignored, unlike the other
        /// handlers.
        /// </summary>
        private void DataArrivedProperties(ControlTreeData data)
        {
            if (null != data)
                m_server.SetProperties(data.Value ?? "");
        }

        /// <summary>
        /// Any non-null user-role value marks the manager connected; Connected with zero
        /// connections clears it again.
        /// </summary>
        private void DataArrivedRole(ControlTreeData data)
        {
            if (null == data ||
                null == data.Value)
                return;

            m_manager.Connected = true;
        }

        /// <summary>
        /// If ExecuteContextMenu returns false, the flag stays set and the notice is sent again on
        /// the next root data.
        /// </summary>
        private void DataArrivedRoot(ControlTreeData data)
        {
            if (null == data ||
                null == data.Value)
                return;

            if (m_firstConnection)
            {
                // handle `icc restart` and `restart with debug` commands
                ControlTreeContextItem item;

                ControlTreeContextItem.Create("DataSystemRestarted", "", "", "", out item);

                PropagationContext context = new PropagationContext();
                context.PreferredMessageClass = MessageClass.TrailerExtra;

                if (m_server.ExecuteContextMenu(m_rootSubscriber, item, "", context, CallerInfo.Current))
                {
                    // one-time action
                    m_subscriptions.Remove(m_rootSubscriber);
                    m_firstConnection = false;
                }
            }
        }

        /// <summary>
        /// Items for unlisted nodes are ignored. A foreign item makes the result false but, unlike
        /// FilterStructure, the scan goes on so own items in the same view are still handled; an
        /// empty list yields true.
        /// </summary>
        internal bool FilterData(ControlView controlView)
        {
            bool result = true;
            foreach (ControlTreeData value in controlView.DataList)
            {
                if (value.Subscriber.Subscriber != m_subscriber)
                {
                    result = false;
                    continue;
                }

                switch ((WellKnownNode)value.Subscriber.Node)
                {
                    case WellKnownNode.Root:
                        DataArrivedRoot(value);
                        break;
                    case WellKnownNode.Version:
                        DataArrivedVersion(value);
                        break;
                    case WellKnownNode.CoreProperties:
                        DataArrivedProperties(value);
                        break;
                    case WellKnownNode.ConsoleMessage:
                        DataArrivedConsole(value);
                        break;
                    case WellKnownNode.UserRole:
                        DataArrivedRole(value);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// After Dispose the manager is null and this and ResetPrivilegeServer do nothing.
        /// </summary>
        internal void AddPrivilege(string token, bool temporary)
        {
            if (m_manager != null)
                m_manager.AddLicense(token, temporary);
        }

        internal void ResetPrivilegeServer()
        {
            if (m_manager != null)
                m_manager.Reset();
        }
    }
}
