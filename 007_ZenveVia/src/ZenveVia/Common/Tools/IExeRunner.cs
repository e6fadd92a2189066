using CSharpFunctionalExtensions;
using System.Collections.Generic;
using System.Diagnostics;
using static ZenveVia.Common.Tools.ProcessUtils;

namespace ZenveVia.Common.Tools
{
	public interface IExeRunner
	{
		/// <summary>
		/// A failed run carries a list of output entries too, like a successful one.
		/// </summary>
		Result<List<OutputEntry>, List<OutputEntry>> Run(string exePath, IEnumerable<string> parameters, System.TimeSpan timeout);

		Result<Process> Start(string exePath, IEnumerable<string> parameters);
	}
}
