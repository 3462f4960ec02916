/*
 * Holds one loaded bot's state: its IRC connection, loaded assembly and instance, DLL path, and
 * connect and enable flags.
 */
using System.Reflection;
using mIkro_IRC_Bot_Library;
using Sharkbite.Irc;

namespace mIkro_IRC_Bot___Service
{
	public class BotInfo
	{
		public string name;
		public Connection ircConn;
		public Assembly	assembly;
		public object memObj;
		public bool isConnected;
		public bool needConnect;
		public bool isEnabled;
		public string dllFile;
	}
}
