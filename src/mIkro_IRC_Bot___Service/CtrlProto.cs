/*
 * Runs a line-based text control protocol on a loopback TCP listener and serves one client at a
 * time on its own thread. Each received line of the form COMMAND:botname goes to cmdParser, which
 * acts on the shared csLoader and its BotInfo records and returns a CRLF-terminated reply. Start
 * must be called before Stop, because Stop uses the thread that Start creates.
 */
#region usings
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using Sharkbite.Irc;
using mIkro_IRC_Bot_Library;
#endregion

namespace mIkro_IRC_Bot___Service
{
	public class CtrlProto
	{
		#region class variables
		private TcpListener tcp;
		private Thread tTcpLoop;
		private csLoader csBots;
		#endregion
		
		#region constructor
		public CtrlProto(csLoader _csBots)
		{
			// Binds to the loopback address only, so only local clients can reach the listener.
			this.tcp = new TcpListener(System.Net.IPAddress.Loopback, 9001);
			this.csBots = _csBots;
		}
		#endregion
		
		#region start control protocol listener
		public void Start()
		{
			this.tcp.Start();
			this.tTcpLoop = new Thread(new ThreadStart(tcpThread));
			this.tTcpLoop.Start();

		}
		#endregion
		
		#region stop control protocol listener
		public void Stop()
		{
			this.tTcpLoop.Abort();
			this.tcp.Stop();
		}
		#endregion
		
		#region TCP connection thread
		/// <summary>
		/// Accepts a client, sends the banner, then reads one byte per Receive to build a command
		/// line. The next client is accepted only after this one ends.
		/// </summary>
		private void tcpThread()
		{
			/// thread loop
			for(;;)
			{
				Socket s = null;
				try
				{
					/// wait for connection
					s = this.tcp.AcceptSocket();

					/// Banner
					string banner = "mIkro IRC Bot Control Protocol v1.0\r\n";
					s.Send(System.Text.Encoding.ASCII.GetBytes(banner));

					/// <get command>
					string cmdLine = "";
					// The check runs before each byte is read, so the session ends as soon as the
					// five characters of CLOSE (any case) have arrived, with no newline needed.
					while(cmdLine.ToUpper() != "CLOSE")
					{
						Byte[] c = new Byte[1];
						// A Receive that reads nothing leaves the fresh byte at zero, so a closed
						// peer shows up as a zero byte and the thrown exception ends the session.
						s.Receive(c);

						/// is there an chanell down?
						if(c[0]==0) throw new Exception();

						/// is there a return character
						if((c[0]==13)||(c[0]==10))
						{
							// CR and LF each end a line, so the second half of a CRLF gives an
							// empty line that is skipped here. A pending line of two characters or
							// fewer is neither parsed nor cleared, and the following bytes are
							// added to it.
							if(cmdLine.Length>2)
							{
								/// Parse command
								banner = cmdParser(cmdLine);

								/// <send result>
								s.Send(System.Text.Encoding.ASCII.GetBytes(banner));
							
								/// reset command
								cmdLine = "";
							}
						}
						/// add character to command line
						else cmdLine = cmdLine + System.Text.Encoding.ASCII.GetString(c);
					}
					s.Close();
				}
				catch(Exception)
				{
					// Any failure, including a dropped client, closes the socket, and the loop
					// goes back to accepting.
					if(s!=null) s.Close();
				}
			}
		}
		#endregion
		
		#region command parser
		/// <summary>
		/// Splits at the first colon only, so everything after it is the bot name. With no colon,
		/// reading index 1 throws and the format error is returned. REFRESH and GETSUBSTRUCT still
		/// need the colon but ignore the name.
		/// </summary>
		private string cmdParser(string cmd)
		{
			string commandName = cmd.Split(new char[]{':'}, 2)[0];
			string botName = "";
			try
			{	
				botName = cmd.Split(new char[]{':'}, 2)[1];
			}
			catch(Exception)
			{
				return "ERR invalid format\r\n";
			}

			/// <check command>
			#region refresh
			if(commandName.ToUpper() == "REFRESH")
			{
				try
				{
					csBots.refreshBotList();
					return "OK\r\n";
				}
				catch(Exception e1)
				{
					return "ERR: " + e1.Message + "\r\n";
				}
			}
			#endregion
			#region getsubstruct
			else if(commandName.ToUpper() == "GETSUBSTRUCT")
			{
				try
				{
					string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
					string executePath = Path.GetDirectoryName(filePath);
					string[] dirs;
				
					dirs  = Directory.GetDirectories(executePath);
					string substruct = "";
					foreach(string dir in dirs)
					{
						string[] files = Directory.GetFiles(dir, "*.cs");

						/// if sources are found
						if(files.Length>0)
						{
							// Example: for dir C:\svc\bot1 the last separator is at index 6,
							// giving the line \bot1. Each file such as C:\svc\bot1\a.cs is cut at
							// that same index, giving \bot1\a.cs, because every file path starts
							// with dir.
							substruct += dir.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar)) + "\r\n";
							foreach(string filename in files)
							{
								substruct += filename.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar)) + "\r\n";
							}
						}
					}
					// EOF marks the end of the multi-line listing for the client.
					return substruct + "EOF\r\n";
				}

				catch(Exception e1)
				{
					return "ERR: " + e1.Message + "\r\n";
				}
			}
			#endregion
			/// <check if there is a bot name in the command>
			else if(botName.Length==0)
			{
				return "ERR\r\n";
			}
			else if(botName.IndexOf(":")>=0)
			{
				return "ERR\r\n";
			}
			/// <check if there is a bot with that name>
			else
			{
				BotInfo bi = csBots.getBotFromName(botName);
				// Bot names match case-insensitively. Only LOAD and ISLOADED may name a bot that
				// is not loaded, so the later branches can rely on bi being set.
				if((bi == null)&&(commandName.ToUpper()!="LOAD")
					&&(commandName.ToUpper()!="ISLOADED"))
				{
					return "ERR\r\n";
				}
				/// <parse command name>
				else if(commandName.ToUpper() == "ENABLE")
				{
					bi.isEnabled = true;
					return "OK\r\n";
				}
				else if(commandName.ToUpper() == "DISABLE")
				{
					bi.isEnabled = false;
					return "OK\r\n";
				}
				else if(commandName.ToUpper() == "ISENABLED")
				{
					if(bi.isEnabled) return "YES\r\n";
					else return "NO\r\n";
				}
				else if(commandName.ToUpper() == "LOAD")
				{
					if(bi!=null) return "NOACT\r\n";
					try
					{
						// For LOAD, the name is a subdirectory of the service directory that holds
						// the bot's sources, not the name of a loaded bot.
						csBots.loadBotByDirName(botName);
					}
					catch(Exception e1)
					{
						return "ERR: " + e1.Message + "\r\n";
					}
					return "OK\r\n";
				}
				else if(commandName.ToUpper() == "UNLOAD")
				{
					try
					{
						csBots.unloadBotByName(bi.name);
						return "OK\r\n";
					}
					catch(Exception e1)
					{
						return "ERR: " + e1.Message + "\r\n";
					}
				}
				else if(commandName.ToUpper() == "ISLOADED")
				{
					if(bi==null) return "NO\r\n";
					else return "YES\r\n";
				}
				else if(commandName.ToUpper() == "CONNECT")
				{
					if(!bi.isConnected)
					{
						try
						{
							// Only flags are set here. csLoader's connection thread makes the
							// actual Connect call on its next pass, within about two seconds.
							bi.isConnected = false;
							bi.needConnect = true;
						}
						catch(Exception e1)
						{
							return "ERR: " + e1.Message + "\r\n";
						}
						return "OK\r\n";
					}
					else return "NOACT\r\n";
				}
				else if(commandName.ToUpper() == "DISCONNECT")
				{
					if(bi.isConnected)
					{
						try
						{
							// needConnect is cleared too, so the connection thread does not
							// reconnect the bot.
							bi.isConnected = false;
							bi.needConnect = false;
							bi.ircConn.Disconnect("mIkro IRC Bot -- http://chatbot-project.example");
						}
						catch(Exception e1)
						{
							return "ERR: " + e1.Message + "\r\n";
						}
						return "OK\r\n";
					}
					else return "NOACT\r\n";
				}
				else if(commandName.ToUpper() == "ISCONNECTED")
				{
					if(bi.isConnected) return "YES\r\n";
					else return "NO\r\n";
				}
				else
				{
					return "ERR\r\n";
				}
			}
		}
		#endregion
	}
}
