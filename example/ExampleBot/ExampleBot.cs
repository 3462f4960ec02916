using System.Diagnostics;
using mIkro_IRC_Bot_Library;

/// <example bot: the service compiles this folder into temp/ExampleBot.dll and connects it>
public class ExampleBot : mIkroBot
{
	public ExampleBot(EventLog _myLog) : base(_myLog)
	{
	}

	public override ConfigParams getConfig()
	{
		ConfigParams cfg = new ConfigParams();
		cfg.botNick = "mIkroBot";
		cfg.ircServer = "localhost";
		cfg.ctcpResponseString = "mIkro IRC example bot";
		return cfg;
	}

	public override void RegisterHandlers()
	{
		myLog.WriteEntry("INF: ExampleBot handlers registered");
	}
}
