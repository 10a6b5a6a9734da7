/*
 * Carries one instrument verification request as a ServiceCommand, recording the instrument's
 * name, packed version, originating server object and open-connection count. Fire passes the
 * command to every handler of a static event shared by all instances, and handlers read the values
 * back through the event arguments.
 */
namespace Brimerel.Prometheus.Service.Core
{
	using System;
	using System.Net;
	using System.Text;
	using Brimerel.Prometheus.Cmd;
	using Brimerel.Prometheus.IO;

	class CoreInstrumentVerification : ServiceCommand
	{
		private string m_instrument;
		private uint m_instrumentVersion;
		private Server m_server;
		private object m_sourceServer;
		private int m_countConnections;

		/// <summary>
		/// With a connection, InstrumentAddress reads its remote endpoint.
		/// </summary>
		public CoreInstrumentVerification(Connection connection, string instrument, uint instrumentVersion, Server server, object sourceServer, int countConnections)
			: base(connection)
		{
			m_server = server;
			m_instrument = instrument;
			m_instrumentVersion = instrumentVersion;
			m_sourceServer = sourceServer;
			m_countConnections = countConnections;
		}

		/// <summary>
		/// No instrument name or version: the description shows empty quotes and version 0.0.
		/// </summary>
		public CoreInstrumentVerification(Server server, object sourceServer, int countConnections)
			: base(server)
		{
			m_server = server;
			m_instrument = null;
			m_instrumentVersion = 0;
			m_sourceServer = sourceServer;
			m_countConnections = countConnections;
		}

		/// <summary>
		/// Static, so a handler added through Handler receives the commands of every instance until
		/// removed.
		/// </summary>
		private static event CoreInstrumentVerificationEventHandler m_handler;
		public static event CoreInstrumentVerificationEventHandler Handler
		{
			add { m_handler += value; }
			remove { m_handler -= value; }
		}

		/// <summary>
		/// Handlers run synchronously on the firing thread; with none registered only DebugFire
		/// happens.
		/// </summary>
		public override void Fire()
		{
			this.DebugFire();

			if (m_handler != null)
				m_handler(this, new CoreInstrumentVerificationEventArgs(this));
		}

		public override void Revealed()
		{
		}

		public override string DebugDescription
		{
			get
			{
				StringBuilder stringBuilder = new StringBuilder(0x100);

				stringBuilder.Append(this.GetType().Name);
				stringBuilder.Append('[');
				stringBuilder.Append(Id);
				stringBuilder.Append(", ");

				if (Connection != null)
					stringBuilder.Append(Connection.DebugString);
				stringBuilder.Append(" from \"");
				if (InstrumentName != null)
					stringBuilder.Append(InstrumentName);
				stringBuilder.Append("\" with version ");

				// Prints the high 16 bits, a dot, then the low 16 bits: 0x00020005 prints as 2.5.
				stringBuilder.Append(InstrumentVersion >> 16);
				stringBuilder.Append('.');
				stringBuilder.Append(InstrumentVersion & 0xffff);

				stringBuilder.Append(", open connections: ");
				stringBuilder.Append(m_countConnections);

				stringBuilder.Append(']');
				return stringBuilder.ToString();
			}
		}

		public Server Server
		{
			get { return m_server; }
		}

		public string InstrumentName
		{
			get { return m_instrument; }
		}

		public uint InstrumentVersion
		{
			get { return m_instrumentVersion; }
		}

		public object SourceServer
		{
			get { return m_sourceServer; }
		}

		/// <summary>
		/// Null when the command has no connection.
		/// </summary>
		public IPAddress InstrumentAddress
		{
			get
			{
				if (Connection == null)
					return null;

				return Connection.RemoteEndpoint.Address;
			}
		}

		public int CountConnections
		{
			get { return m_countConnections; }
		}
	}

	class CoreInstrumentVerificationEventArgs : EventArgs
	{
		private CoreInstrumentVerification m_command;

		public CoreInstrumentVerificationEventArgs(CoreInstrumentVerification command)
		{
			m_command = command;
		}

		public CoreInstrumentVerification Command
		{
			get { return m_command; }
		}
	}
}
