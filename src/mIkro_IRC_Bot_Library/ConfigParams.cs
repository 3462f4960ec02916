namespace mIkro_IRC_Bot_Library
{
	/// <connection configuration of a bot>
	public class ConfigParams
	{
		public string botNick;
		public string ircServer;
		public string ctcpResponseString;
	}
}
