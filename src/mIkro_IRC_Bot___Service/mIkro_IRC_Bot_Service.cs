/*
 * Hosts the bots as a Windows service. The constructor sets up the event log, the bot loader and
 * the control protocol. OnStart launches a thread that loads bots after a delay and starts the
 * control listener. OnStop closes the bot connections and stops the listener.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Threading;
using Sharkbite.Irc;
using mIkro_IRC_Bot_Library;

namespace mIkro_IRC_Bot___Service
{
	/// <class public>
	public class mIkro_IRC_Bot_Service : System.ServiceProcess.ServiceBase
	{
		/// <logs>
		private EventLog myLog;

		/// <bot loader>
		private csLoader csl;

		private CtrlProto ctrl;

		private System.ComponentModel.Container components = null;

		/// <control flags>
		private bool restart = true;

		/// <construcor>
		public mIkro_IRC_Bot_Service()
		{
			// The event log must exist before csLoader, which logs to it. Creating csLoader also
			// starts its connection thread at once, before the service is started.
			try
			{
				// This call is required by the Windows Forms Designer.
				InitializeComponent();
				
				/// <BotLoader>
				csl = new csLoader(myLog);

				/// <control protocol>
				this.ctrl = new CtrlProto(csl);
			}
			catch (Exception e)
			{
				myLog.WriteEntry("ERR: " + e.Message);
			}
		}
		
		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new mIkro_IRC_Bot_Service() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <method>
		private void InitializeComponent()
		{
			this.myLog = new System.Diagnostics.EventLog();
			((System.ComponentModel.ISupportInitialize)(this.myLog)).BeginInit();
			// 
			// myLog
			// 
			this.myLog.Log = "Application";
			this.myLog.Source = "mIkro IRC Bot";
			// 
			// mIkro_IRC_Bot_Service
			// 
			this.ServiceName = "mIkro IRC Bot";
			((System.ComponentModel.ISupportInitialize)(this.myLog)).EndInit();

		}

		/// <method>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <method>
		protected override void OnStart(string[] args)
		{
			myLog.WriteEntry("Bot Started");
			try
			{
				/// <inicia thread pistero>
				Thread tMainLoop = new Thread(new ThreadStart(mainThread));
				// Bot loading runs on its own thread, so OnStart returns without waiting for the
				// ten-second delay and the compilation.
				tMainLoop.Start();

				/// <Start control protocol>
				this.ctrl.Start();
			}
			catch(Exception e1)
			{
				myLog.WriteEntry("ERR: mainThread -> " + e1.Message);
			}
			myLog.WriteEntry("Main Threads Started");
		}

		/// <thread>
		private void mainThread()
		{
			log4net.Config.BasicConfigurator.Configure();
			log4net.LogManager.GetRepository().Threshold = log4net.Core.Level.Info;

			try
			{
				/// wait 10 seconds till net goes up
				Thread.Sleep(10000);
			
				// OnStop clears restart, so a stop during the wait skips the automatic load.
				if(restart) csl.autoLoad();
			
			}
			catch (Exception e1)
			{
				myLog.WriteEntry("ERR: mainThread -> " + e1.Message + " - " + e1.Source + " - " + e1.InnerException + " - " + e1.StackTrace + " - " + e1.TargetSite);
			}
		}

		/// <method>
		protected override void OnStop()
		{
			myLog.WriteEntry("Bot Stopped");
			restart = false;

			// Connections are closed before the control listener stops.
			csl.closeAllConn();
			this.ctrl.Stop();
		}

	}
}
