/*
 * Runs the agent as a service. OnStart loads the queue managers into a shared list and watches the
 * config file, and each change reloads the file under a lock on that list. OnStop takes the same
 * lock, stops every manager, then waits for each.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Evneno.EmailAgent
{
	class EmailAgentService : ServiceBase
	{
		List<QueueManager> m_arrQueues = new List<QueueManager>();
		FileSystemWatcher m_objConfigWatcher;

		public EmailAgentService()
		{
			ServiceName = "Evneno Software EmailAgent.NET";
		}

		protected override void OnStart(string[] args)
		{
			QueueManager.LoadConfigurations(m_arrQueues);

			// Re-read the configuration when it changes: new queues start, more Sessions add threads
			string strConfigPath = Assembly.GetExecutingAssembly().Location + ".config";
			m_objConfigWatcher = new FileSystemWatcher(Path.GetDirectoryName(strConfigPath), Path.GetFileName(strConfigPath));
			m_objConfigWatcher.Changed += OnConfigChanged;
			m_objConfigWatcher.Created += OnConfigChanged;
			m_objConfigWatcher.Renamed += OnConfigChanged;
			m_objConfigWatcher.EnableRaisingEvents = true;
		}

		void OnConfigChanged(object sender, FileSystemEventArgs e)
		{
			lock (m_arrQueues)
				QueueManager.LoadConfigurations(m_arrQueues);
		}

		protected override void OnStop()
		{
			// Turned off first so that later changes to the file raise no reloads during shutdown.
			m_objConfigWatcher.EnableRaisingEvents = false;

			lock (m_arrQueues)
			{
				foreach (QueueManager objMgr in m_arrQueues)
					objMgr.Stop();

				// All managers are told to stop before any is waited on, so they wind down
				// together. The wait polls each one every 100 ms.
				foreach (QueueManager objMgr in m_arrQueues)
					while (!objMgr.IsStopped())
						Thread.Sleep(100);
			}
		}
	}
}
