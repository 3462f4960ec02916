/*
 * Tests the bot service end to end: a shared fixture writes bot sources into the program folder,
 * lets a csLoader compile them and connect them to a local listener on port 6667 that records
 * every line it receives, and starts the control protocol. Each test opens its own socket to port
 * 9001, reads the greeting and sends CRLF-terminated commands, comparing the replies. Tests run in
 * name order because they share one service, and Z closes every connection last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using mIkro_IRC_Bot___Service;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// One csLoader (and so one ident server) and one control protocol listener, as the service joins them,
/// with a listener on 127.0.0.1:6667 in place of the IRC server.
public class ServiceFixture : IDisposable
{
	/// <summary>
	/// Bots are written as subfolders of this folder, and their DLLs are expected in its temp
	/// subfolder.
	/// </summary>
	public static readonly string ProgramDir = Path.GetDirectoryName(typeof(csLoader).Assembly.Location);
	/// <summary>
	/// Holds every line any bot sends, each ending in a newline; reader threads append while tests
	/// read and clear it, so every access locks on it.
	/// </summary>
	public readonly StringBuilder ircLines = new StringBuilder();
	public readonly csLoader loader;
	public readonly CtrlProto ctrl;
	/// <summary>
	/// Set by the Z test so Dispose does not call closeAllConn a second time.
	/// </summary>
	public bool stopped;
	private TcpListener ircServer = new TcpListener(IPAddress.Loopback, 6667);

	public ServiceFixture()
	{
		ircServer.Start();
		new Thread(ListenIrc) { IsBackground = true }.Start();
		// Folders left by earlier runs are removed, so ISLOADED:LateBot answers NO until REFRESH.
		foreach (string bot in new[] { "FirstBot", "BrokenBot", "LateBot" })
			if (Directory.Exists(Path.Combine(ProgramDir, bot))) Directory.Delete(Path.Combine(ProgramDir, bot), true);
		WriteBot("FirstBot");
		// The type error makes this bot fail to compile; the C tests expect it unloaded and
		// without a DLL.
		WriteBot("BrokenBot", "int broken = \"text\";");
		loader = new csLoader(new EventLog("Application", ".", "mIkro IRC Bot"));
		loader.autoLoad();
		ctrl = new CtrlProto(loader);
		ctrl.Start();
	}

	/// a bot whose class, nick and folder are its name; extra goes into its class
	public static void WriteBot(string name, string extra = "")
	{
		Directory.CreateDirectory(Path.Combine(ProgramDir, name));
		// The placeholders are replaced as plain text: WriteBot("LateBot") gives class LateBot
		// with nick LateBot.
		File.WriteAllText(Path.Combine(ProgramDir, name, name + ".cs"), ("using System.Diagnostics; using mIkro_IRC_Bot_Library;"
			+ " public class NAME : mIkroBot { public NAME(EventLog l) : base(l) {}"
			+ " public override ConfigParams getConfig() { ConfigParams c = new ConfigParams(); c.botNick = \"NAME\"; c.ircServer = \"127.0.0.1\"; return c; }"
			+ " public override void RegisterHandlers() {} EXTRA }").Replace("NAME", name).Replace("EXTRA", extra));
	}

	private void ListenIrc()
	{
		for (;;)
		{
			StreamReader reader = new StreamReader(ircServer.AcceptTcpClient().GetStream());
			// One reader thread per accepted socket, so a bot's reconnect is recorded as well;
			// IOException ends the thread when the bot drops its socket.
			new Thread(() => { try { for (string line; (line = reader.ReadLine()) != null;) lock (ircLines) ircLines.Append(line + "\n"); } catch (IOException) { } }) { IsBackground = true }.Start();
		}
	}

	public void WaitForIrc(string line)
	{
		// The added newline requires the text to end a recorded line.
		WaitFor(() => { lock (ircLines) return ircLines.ToString().Contains(line + "\n"); });
	}

	public static void WaitFor(Func<bool> condition)
	{
		// Polls up to 100 times at 200 ms, about 20 seconds, then asserts once more so a timeout
		// fails the test.
		for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(200);
		Assert.True(condition());
	}

	public void Dispose()
	{
		ctrl.Stop();
		if (!stopped) loader.closeAllConn();
		ircServer.Stop();
	}
}

/// the tests share the service: they run by name, and Z_Stop ends it
public class ByName : ITestCaseOrderer
{
	public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
	{
		// OrderBy is stable, so the inline cases of C keep their relative order.
		return testCases.OrderBy(t => t.TestMethod.Method.Name);
	}
}

[TestCaseOrderer("ByName", "Tests")]
public class ServiceTests : IClassFixture<ServiceFixture>, IDisposable
{
	private ServiceFixture service;
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own control connection and must
	/// consume its greeting line.
	/// </summary>
	private Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

	public ServiceTests(ServiceFixture service)
	{
		this.service = service;
		client.Connect(IPAddress.Loopback, 9001);
		// A missing reply then throws after 30 seconds instead of hanging.
		client.ReceiveTimeout = 30000;
	}

	public void Dispose()
	{
		client.Close();
	}

	private string Read(string end)
	{
		string answer = "";
		byte[] c = new byte[1];
		while (!answer.EndsWith(end) && client.Receive(c) == 1) answer += (char)c[0];
		return answer;
	}

	private string Ask(string command, string end = "\r\n")
	{
		client.Send(Encoding.ASCII.GetBytes(command + "\r\n"));
		return Read(end);
	}

	private static string Dll(string bot)
	{
		return Path.Combine(ServiceFixture.ProgramDir, "temp", bot + ".dll");
	}

	[Fact]
	public void A_StartCompilesLoadsAndConnectsEachBot()
	{
		Assert.True(File.Exists(Dll("FirstBot")));
		Assert.NotNull(service.loader.getBotFromName("FirstBot"));
		service.WaitForIrc("NICK FirstBot");
	}

	[Fact]
	public void B_ControlProtocolSteersTheBots()
	{
		Assert.Equal("mIkro IRC Bot Control Protocol v1.0\r\n", Read("\r\n"));
		// Reads the private tcp field to check the listener is bound to loopback only.
		TcpListener port = (TcpListener)typeof(CtrlProto).GetField("tcp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service.ctrl);
		Assert.Equal(IPAddress.Loopback, ((IPEndPoint)port.LocalEndpoint).Address);
		ServiceFixture.WaitFor(() => Ask("ISCONNECTED:FirstBot") == "YES\r\n");
		// Cleared so the next wait only sees lines sent after DISCONNECT.
		lock (service.ircLines) service.ircLines.Clear();
		Assert.Equal("OK\r\n", Ask("DISCONNECT:FirstBot"));
		service.WaitForIrc("QUIT :mIkro IRC Bot -- http://chatbot-project.example");
		Assert.Equal("NO\r\n", Ask("ISCONNECTED:FirstBot"));
		Assert.Equal("OK\r\n", Ask("CONNECT:FirstBot"));
		service.WaitForIrc("NICK FirstBot");
		ServiceFixture.WaitFor(() => Ask("ISCONNECTED:FirstBot") == "YES\r\n");

		Assert.Equal("OK\r\n", Ask("DISABLE:FirstBot"));
		Assert.Equal("NO\r\n", Ask("ISENABLED:FirstBot"));
		Assert.Equal("OK\r\n", Ask("ENABLE:FirstBot"));
		Assert.Equal("YES\r\n", Ask("ISENABLED:FirstBot"));

		ServiceFixture.WriteBot("LateBot");
		Assert.Equal("NO\r\n", Ask("ISLOADED:LateBot"));
		Assert.Equal("OK\r\n", Ask("REFRESH:"));
		Assert.Equal("YES\r\n", Ask("ISLOADED:LateBot"));
		Assert.Equal("OK\r\n", Ask("UNLOAD:LateBot"));
		Assert.Equal("NO\r\n", Ask("ISLOADED:LateBot"));
		// UNLOAD also deletes the bot's compiled DLL.
		Assert.False(File.Exists(Dll("LateBot")));
		Assert.Equal("OK\r\n", Ask("LOAD:LateBot"));
		Assert.Equal("YES\r\n", Ask("ISLOADED:LateBot"));

		// The listing gives folders and files relative to the program folder, one per line, ending
		// with EOF.
		string substruct = Ask("GETSUBSTRUCT:", "EOF\r\n");
		Assert.Contains("/FirstBot\r\n/FirstBot/FirstBot.cs\r\n", substruct);
		Assert.Contains("/LateBot\r\n/LateBot/LateBot.cs\r\n", substruct);
		Assert.EndsWith("EOF\r\n", substruct);

		// CLOSE is sent without CRLF; the server then closes, so Receive returns 0.
		client.Send(Encoding.ASCII.GetBytes("CLOSE"));
		Assert.Equal(0, client.Receive(new byte[1]));
	}

	/// <summary>
	/// No colon gives "ERR invalid format", an empty or extra part or an unknown bot or command
	/// gives plain ERR, and a path leaving the folder gives a message.
	/// </summary>
	[Theory]
	[InlineData("ISLOADED:BrokenBot", "NO\r\n")]
	[InlineData("LOAD:../x", "ERR: invalid bot directory: ../x\r\n")]
	[InlineData("ISLOADED", "ERR invalid format\r\n")]
	[InlineData("ISLOADED:", "ERR\r\n")]
	[InlineData("ISLOADED:First:Bot", "ERR\r\n")]
	[InlineData("CONNECT:NoSuchBot", "ERR\r\n")]
	[InlineData("RENAME:FirstBot", "ERR\r\n")]
	public void C_BadCommandsAndBotsAreRefused(string command, string answer)
	{
		Read("\r\n");
		Assert.Equal(answer, Ask(command));
		Assert.False(File.Exists(Dll("BrokenBot")));
	}

	[Fact]
	public void Z_StopQuitsEachBotAndDeletesItsDll()
	{
		service.WaitForIrc("NICK FirstBot");
		// Set first so the fixture's Dispose skips closeAllConn.
		service.stopped = true;
		service.loader.closeAllConn();
		// Closing all sends a different QUIT text from DISCONNECT.
		service.WaitForIrc("QUIT :mIkro IRC Bot closed!! (visit http://chatbot-project.example)");
		Assert.False(File.Exists(Dll("FirstBot")));
	}
}

public class InstallerTests
{
	[Fact]
	public void InstallerRegistersTheServiceToStartAutomaticallyAsLocalSystem()
	{
		mIkro_IRC_Bot_Service service = new mIkro_IRC_Bot_Service();
		((csLoader)typeof(mIkro_IRC_Bot_Service).GetField("csl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).closeAllConn();
		MyProjectInstaller installer = new MyProjectInstaller();
		ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
		Assert.Equal(service.ServiceName, serviceInstaller.ServiceName);
		Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
		Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
	}
}
