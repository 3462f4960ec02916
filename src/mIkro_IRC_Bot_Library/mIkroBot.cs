using System.Diagnostics;
using Sharkbite.Irc;

namespace mIkro_IRC_Bot_Library
{
	/// <base class of every bot loaded by the service>
	public abstract class mIkroBot
	{
		protected EventLog myLog;
		protected Connection ircConn;

		/// <constructor>
		public mIkroBot(EventLog _myLog)
		{
			myLog = _myLog;
		}

		/// <method>
		public void setIrcConn(Connection _ircConn)
		{
			ircConn = _ircConn;
		}

		/// <connection configuration of the bot>
		public abstract ConfigParams getConfig();

		/// <register the bot's handlers on its connection>
		public abstract void RegisterHandlers();
	}
}
