/*
 * Compiles each bot's C# sources, found in a subdirectory of the service's directory, into a DLL
 * in the temp folder. It then loads that DLL and starts a bot instance for every mIkroBot subclass
 * inside it. Loaded bots are kept as BotInfo entries in a synchronized list shared by the control
 * protocol, the loading methods and a background connection thread. That thread, started by the
 * constructor, connects any entry whose needConnect is set and whose isConnected is clear, so
 * other code requests a connection by setting flags rather than by connecting. Unloading drops an
 * entry and deletes its DLL, and closeAllConn shuts everything down.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Sharkbite.Irc;
using Microsoft.CSharp;
using mIkro_IRC_Bot_Library;

namespace mIkro_IRC_Bot___Service
{
	public class csLoader
	{
		EventLog myLog;
		ArrayList botsInfo;
		Identd identServer;
		Thread tConnLoop;

		/// <constructor>
		public csLoader(EventLog _myLog)
		{
			myLog = _myLog;
			// Synchronized because the connection thread, the control-protocol thread and the
			// loading methods read and change the list concurrently. Readers iterate over ToArray
			// snapshots.
			botsInfo = ArrayList.Synchronized(new ArrayList());
			identServer = null;

			/// <inic thread>
			tConnLoop = new Thread(new ThreadStart(connectionThread));
			// The thread starts before any bot is loaded and finds an empty list until one is
			// added.
			tConnLoop.Start();
		}

		/// <method>
		public void autoLoad()
		{
			// Scans every subdirectory of the directory that holds this assembly. A subdirectory
			// with at least one .cs file becomes one compiled bot library, and directories without
			// sources are skipped.
			string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			string executePath = Path.GetDirectoryName(filePath);

			/// <subdirectory of sources>
			string[] dirs = Directory.GetDirectories(executePath);

			foreach(string subdir in dirs)
			{
				string[] sources = Directory.GetFiles(subdir,"*.cs");

				/// <if sources are found compile sources and load bot>
				if(sources.Length>0)
				{
					String[] sourcetext = new String[sources.Length];
					
					for(int i=0;i<sources.Length;i++) 
					{
						StreamReader sr = File.OpenText(sources[i]);
						sourcetext[i] = sr.ReadToEnd();
						sr.Close();
					}

					/// <compile and bind>
					compileLibrary(executePath, subdir, sourcetext, sources);
				}
			}

		}

		/// <method>
		public void loadBotByDirName(string dirName)
		{
			string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			string executePath = Path.GetDirectoryName(filePath);
			
			/// <subdirectory of sources>
			string basePath = Path.GetFullPath(executePath);
			// Resolves the name against the service directory and accepts it only if its parent is
			// exactly that directory, compared case-insensitively. Example: bot1 resolves to
			// base\bot1, whose parent is base, so it is accepted; ..\other or a\b have a different
			// parent and throw.
			string botDir = Path.GetFullPath(Path.Combine(basePath, dirName));
			string botParent = Path.GetDirectoryName(botDir);
			if((botParent == null)||(String.Compare(botParent, basePath, true) != 0))
			{
				throw new ArgumentException("invalid bot directory: " + dirName);
			}

			// A missing directory makes GetFiles throw, and the control protocol turns that into
			// an error reply. An existing directory without .cs files loads nothing and returns
			// normally.
			string[] sources = Directory.GetFiles(botDir, "*.cs");

			/// <if sources are found compile sources and load bot>
			if(sources.Length>0)
			{
				String[] sourcetext = new String[sources.Length];
					
				for(int i=0;i<sources.Length;i++) 
				{
					StreamReader sr = File.OpenText(sources[i]);
					sourcetext[i] = sr.ReadToEnd();
					sr.Close();
				}

				/// <compile and bind>
				compileLibrary(executePath, botDir, sourcetext, sources);
			}
		}

		/// <method>
		public void compileLibrary(string prgPath, string libPath, string[] csData, string[] csFiles)
		{
			// The compile references System plus log4net, the IRC library and the bot library from
			// the service directory. The bot library path is quoted because its file name contains
			// spaces.
			String[] refer = {"System.dll", Path.Combine(prgPath, "log4net.dll"), Path.Combine(prgPath, "IRC.dll"), "\"" + Path.Combine(prgPath, "mIkro IRC Bot Library.dll") + "\""};
			System.Collections.Specialized.ListDictionary loptions = new System.Collections.Specialized.ListDictionary();
			loptions.Add("target", "library");
			// The DLL is named after the source folder. Example: prgPath C:\svc and libPath
			// C:\svc\bot1 give C:\svc\temp plus \bot1 plus .dll, which is C:\svc\temp\bot1.dll.
			string dllFileName = Path.Combine(prgPath, "temp") + libPath.Substring(libPath.LastIndexOf(Path.DirectorySeparatorChar)) + ".dll";
			Microsoft.CSharp.CompilerError[] errores = Microsoft.CSharp.Compiler.Compile(csData, csFiles, dllFileName, refer, loptions);

			/// <was the compilation successfull?>
			if(errores.Length==0) 
			{
				// Only an error-free compile is loaded. Otherwise each compiler error is logged
				// with its file and line, and no bot is added.
				myLog.WriteEntry("INF: Compilation of " + dllFileName + " was successful");
				doLateBinding(dllFileName);
			} 
			else 
			{
				myLog.WriteEntry("INF: Compilation error of " + dllFileName);
				foreach (CompilerError cerr in errores)
				{
					myLog.WriteEntry("C# ERR: [" + cerr.ErrorLevel + "] " + cerr.ErrorMessage + " In file: " + cerr.SourceFile + " at line: " + cerr.SourceLine);
				}
			}
		}


		/// <method>
		public void doLateBinding(string dllFile)
		{
			myLog.WriteEntry("INF: loading bot " + dllFile);

			try
			{
				/// <clear shadowcopy path>
				AppDomain appDomain = AppDomain.CurrentDomain;

				appDomain.SetShadowCopyFiles();

				// cargamos el assembly del programa de forma dinamica
				Assembly	assembly = Assembly.LoadFrom(dllFile);

				AppDomain.CurrentDomain.ClearShadowCopyPath();

				/// <check a bot>
				Type[] types = assembly.GetTypes();
				// Every type deriving from mIkroBot gets its own instance and entry, so one DLL
				// can yield several bots. They all carry the DLL-derived name, and getBotFromName
				// returns the first of them.
				foreach( Type botClass in types) 
				{
					if(botClass.IsSubclassOf(typeof(mIkroBot)))
					{
						/// <create a instance af the bot>
						object botInst = Activator.CreateInstance(botClass, new object[]{myLog});
						
						/// <get connection configuration>
						MethodInfo getConfig = botClass.GetMethod("getConfig");
						// The bot type needs a constructor taking the EventLog, plus public
						// getConfig, setIrcConn and RegisterHandlers methods. If one is missing,
						// its call fails and the catch below logs the error. The order matters:
						// the config feeds setUpConnection, and the bot receives its connection
						// before it registers handlers on it.
						ConfigParams configData = (ConfigParams)getConfig.Invoke(botInst, null);

						/// <irc connection>
						Connection botIrcConn = setUpConnection(configData);

						/// <set connection object>
						MethodInfo setIrcConn = botClass.GetMethod("setIrcConn");
						setIrcConn.Invoke(botInst, new object[]{botIrcConn});

						/// <Register Handlers>
						MethodInfo regHandlers = botClass.GetMethod("RegisterHandlers");
						regHandlers.Invoke(botInst, null);

						/// <set bot info>
						BotInfo botInfo = new BotInfo();
						
						// The name is the DLL file name up to its first dot. Example:
						// C:\svc\temp\bot1.dll gives bot1.dll and then bot1, which matches the
						// folder name that refreshBotList compares against.
						botInfo.name = dllFile.Substring(dllFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
						botInfo.name = botInfo.name.Substring(0, botInfo.name.IndexOf("."));
						botInfo.ircConn = botIrcConn;
						botInfo.assembly = assembly;
						botInfo.memObj = botInst;
						botInfo.isConnected = false;
						// Setting needConnect and clearing isConnected queues the bot for the
						// connection thread; nothing connects it here.
						botInfo.needConnect = true;
						botInfo.isEnabled = true;
						botInfo.dllFile = dllFile;
						botsInfo.Add(botInfo);
					}
				}
			
			}
			catch (Exception e1)
			{
				myLog.WriteEntry("ERR: loading bot " + dllFile);
				myLog.WriteEntry("ERR: load bot failure details -> " + e1.Message + " - " + e1.Source + " - " + e1.InnerException + " - " + e1.StackTrace + " - " + e1.TargetSite);
			}
		}

		/// <thread>
		private void connectionThread()
		{
			for(;;)
			{
				try
				{
					Thread.Sleep(2000);
					// Polls every two seconds over a snapshot, so bots added or removed in the
					// meantime are picked up on the next pass.
					foreach(BotInfo myBi in botsInfo.ToArray())
					{
						if((!myBi.isConnected)&&(myBi.needConnect))
						{
							try
							{
								// On failure the flags stay unchanged, so the bot is retried on a
								// later pass. The ten-second pause after a failure also delays the
								// remaining bots in this pass.
								myBi.ircConn.Connect();
								myBi.isConnected = true;
								myBi.needConnect = false;						
							}
							catch (Exception e1)
							{
								myLog.WriteEntry("ERR: connecting bot " + myBi.name);
								myLog.WriteEntry("ERR: load bot failure details -> " + e1.Message + " - " + e1.Source + " - " + e1.InnerException + " - " + e1.StackTrace + " - " + e1.TargetSite);
								Thread.Sleep(10000);
							}
						}
					}
				}
				catch(Exception e1)
				{
					myLog.WriteEntry("ERR: load bot failure details -> " + e1.Message + " - " + e1.Source + " - " + e1.InnerException + " - " + e1.StackTrace + " - " + e1.TargetSite);
					Thread.Sleep(2000);
				}
			}
		}

		/// <method>
		public Connection setUpConnection(ConfigParams cfg)
		{
			/// <start ident server (if nescesary)>
			if(identServer==null)
			{
				// A single ident server is created for the first bot and reused for all later
				// ones, so it is built with the first bot's nick.
				this.identServer = new Identd(cfg.botNick);
				this.identServer.Listen();
			}
			/// <irc connection>
			ConnectionArgs cona = new ConnectionArgs(cfg.botNick, cfg.ircServer);
			Connection conn = new Connection(cona, true);

			/// <Setup Ctcp Responder>
			CtcpResponder respo = new CtcpResponder(conn);
			respo.UserInfoResponse = cfg.ctcpResponseString;
			respo.ClientInfoResponse = cfg.botNick;
			respo.ResponseDelay = 1000;
			conn.CtcpResponder = respo;

			return conn;
		}

		/// <metodo publico>
		public void refreshBotList()
		{
			/// <Get Sources Dir>
			string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			string executePath = Path.GetDirectoryName(filePath);
			string[] dirs;
	
			dirs  = Directory.GetDirectories(executePath);
			foreach(string dir in dirs)
			{
				// The folder name, without its path, is compared to loaded bot names. Only folders
				// with no loaded bot of that name are compiled, so a refresh adds new bots but
				// does not reload existing ones.
				string subdir = dir.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar)+1);
				BotInfo bi = getBotFromName(subdir);
				/// <need compilation?>
				if(bi == null)
				{
					string[] sources = Directory.GetFiles(dir,"*.cs");

					/// <if sources are found compile sources and load bot>
					if(sources.Length>0)
					{
						String[] sourcetext = new String[sources.Length];
					
						for(int i=0;i<sources.Length;i++) 
						{
							StreamReader sr = File.OpenText(sources[i]);
							sourcetext[i] = sr.ReadToEnd();
							sr.Close();
						}

						/// <compile and bind>
						compileLibrary(executePath, dir, sourcetext, sources);
					}
				}
			}
		}

		/// <getbotbyname>
		public BotInfo getBotFromName(string name)
		{
			// Compares both names upper-cased, so the match is case-insensitive. Returns the first
			// matching entry, or null if there is none.
			foreach(BotInfo bi in botsInfo.ToArray())
			{
				if(bi.name.ToUpper().Equals(name.ToUpper())) return bi;
			}
			return null;
		}

		/// <unload bot by name>
		public void unloadBotByName(string name)
		{
			BotInfo bi = getBotFromName(name);
			if(bi!=null)
			{
				if(bi.isConnected)
				{
					// Flags are cleared before Disconnect so the connection thread does not
					// reconnect the bot in the meantime.
					bi.isConnected = false;
					bi.needConnect = false;
					bi.ircConn.Disconnect("mIkro IRC Bot -- http://chatbot-project.example");
				}
				bi.ircConn = null;
				bi.memObj = null;
				bi.assembly = null;
				GC.Collect();

				// The entry is removed before the DLL is deleted. If the delete fails, the caller
				// gets an exception, but the bot is already gone from the list.
				botsInfo.Remove(bi);
				System.IO.File.Delete(bi.dllFile);
			}
		}

		/// <method>
		public void closeAllConn()
		{
			// Stops the connection thread first so that no bot is reconnected during shutdown.
			tConnLoop.Abort();
			foreach(BotInfo bi in botsInfo.ToArray())
			{
				bi.isConnected = false;
				bi.needConnect = false;
				bi.ircConn.Disconnect("mIkro IRC Bot closed!! (visit http://chatbot-project.example)");

				try
				{
					bi.ircConn = null;
					bi.memObj = null;
					bi.assembly = null;
					GC.Collect();
					// A failed delete is logged, and the loop moves on to the next bot.
					System.IO.File.Delete(bi.dllFile);
				}
				catch (Exception e1)
				{
					myLog.WriteEntry("ERR: connecting bot " + bi.name);
					myLog.WriteEntry("ERR: load bot failure details -> " + e1.Message + " - " + e1.Source + " - " + e1.InnerException + " - " + e1.StackTrace + " - " + e1.TargetSite);
				}
			}
		}
	}
}
