// Stand-in for the Sharkbite.Irc library (IRC.dll), which no registry serves here:
// only the members the service calls, doing their work over TCP.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sharkbite.Irc
{
	public class ConnectionArgs
	{
		internal string Nick;
		internal string Hostname;
		internal int Port = 6667;

		public ConnectionArgs(string nick, string server)
		{
			Nick = nick;
			Hostname = server;
		}
	}

	public class Connection
	{
		private ConnectionArgs args;
		private TcpClient client;
		private StreamWriter writer;

		public CtcpResponder CtcpResponder { get; set; }

		public Connection(ConnectionArgs args, bool enableCtcp)
		{
			this.args = args;
		}

		/// opens the connection, registers and reads the server's lines on a background thread
		public void Connect()
		{
			client = new TcpClient(args.Hostname, args.Port);
			writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
			Send("NICK " + args.Nick);
			Send("USER " + args.Nick + " 0 * :" + args.Nick);
			StreamReader reader = new StreamReader(client.GetStream());
			new Thread(() => Read(reader)) { IsBackground = true }.Start();
		}

		public void Disconnect(string reason)
		{
			if (client == null) return;
			try
			{
				Send("QUIT :" + reason);
			}
			catch (IOException)
			{
				/// the server has closed the link already
			}
			client.Close();
			client = null;
		}

		internal void Send(string line)
		{
			lock (this) writer.WriteLine(line);
		}

		private void Read(StreamReader reader)
		{
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					/// "PING :token" or ":nick!user@host PRIVMSG target :\x01QUERY\x01"
					if (line.StartsWith("PING ")) Send("PONG " + line.Substring(5));
					int ctcp = line.IndexOf(" :\x01");
					if (line.StartsWith(":") && line.Contains(" PRIVMSG ") && ctcp > 0 && CtcpResponder != null)
					{
						string nick = line.Substring(1, line.IndexOfAny(new char[] { '!', ' ' }) - 1);
						CtcpResponder.Respond(nick, line.Substring(ctcp + 3).TrimEnd('\x01'));
					}
				}
			}
			catch (Exception)
			{
				/// the connection was closed
			}
		}
	}

	public class CtcpResponder
	{
		private Connection connection;

		public string UserInfoResponse { get; set; }
		public string ClientInfoResponse { get; set; }
		/// milliseconds before an answer is sent
		public int ResponseDelay { get; set; }

		public CtcpResponder(Connection connection)
		{
			this.connection = connection;
		}

		internal void Respond(string nick, string query)
		{
			string command = query.Split(' ')[0].ToUpper();
			string text = command == "USERINFO" ? UserInfoResponse : command == "CLIENTINFO" ? ClientInfoResponse : null;
			if (text == null) return;
			Thread.Sleep(ResponseDelay);
			connection.Send("NOTICE " + nick + " :\x01" + command + " " + text + "\x01");
		}
	}

	public class Identd
	{
		private string user;

		public Identd(string user)
		{
			this.user = user;
		}

		/// answers ident queries on TCP port 113 on a background thread
		public void Listen()
		{
			TcpListener listener = new TcpListener(IPAddress.Any, 113);
			listener.Start();
			new Thread(() =>
			{
				for (;;)
				{
					try
					{
						using (TcpClient client = listener.AcceptTcpClient())
						{
							NetworkStream stream = client.GetStream();
							string query = new StreamReader(stream).ReadLine();
							byte[] answer = Encoding.ASCII.GetBytes(query.Trim() + " : USERID : UNIX : " + user + "\r\n");
							stream.Write(answer, 0, answer.Length);
						}
					}
					catch (Exception)
					{
						/// the client went away
					}
				}
			}) { IsBackground = true }.Start();
		}
	}
}
