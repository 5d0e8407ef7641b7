/*
 * Runs the process as a Windows service hosting one EmailAgentService.
 */
using System.ServiceProcess;

namespace Evneno.EmailAgent
{
	static class Program
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new EmailAgentService() };
			ServiceBase.Run( ServicesToRun );
		}
	}
}
