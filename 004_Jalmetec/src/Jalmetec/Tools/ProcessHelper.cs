using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;

namespace Jalmetec.Tools
{
	public class ProcessHelper
	{
		public static void KillProccessesByName(string name)
		{
			KillProccessesByNameExcept(name);
		}

		public static void KillProccessesByNameExcept(string name, params int[] pidsToSave)
		{
			if (name.EndsWith(".exe"))
			{
				throw new ArgumentException("Process name should be without .exe");
			}

			var pidsToSaveList = pidsToSave.ToList();
			var processes = Process.GetProcessesByName(name);

			foreach (var process in processes)
			{
				var processPid = 0;
				try
				{
					processPid = process.Id;
					if (pidsToSaveList.Contains(processPid))
					{
						continue;
					}

					ProcessUtils.KillProcessTree(process);

					Log.Information("Process {processName} with pid={processPid} successfully killed", name, processPid);
				}
				catch (Exception e)
				{
					Log.Error(e, "Error during killing process {processName} with pid={processPid}", name, processPid);
				}
			}
		}
	}
}
