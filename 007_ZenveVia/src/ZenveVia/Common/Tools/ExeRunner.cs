/*
 * Runs an external executable with its parameters joined by single spaces, using ProcessUtils'
 * hidden-app helpers. Run waits up to the timeout for the captured output, and Start only launches
 * the process.
 */
using CSharpFunctionalExtensions;
using static ZenveVia.Common.Tools.ProcessUtils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ZenveVia.Common.Tests")]
namespace ZenveVia.Common.Tools
{
	public class ExeRunner : IExeRunner
	{
		public Result<List<OutputEntry>, List<OutputEntry>> Run(string exePath, IEnumerable<string> parameters, System.TimeSpan timeout)
		{
			var argumentsString = string.Join(" ", parameters);
			var result = ProcessUtils.ExecuteHiddenApp(timeout, exePath, argumentsString);
			// The captured lines go into the success or the failure side, so callers get the
			// output either way.
			if (result.IsCompletedCorrectly)
				return Result.Ok<List<OutputEntry>, List<OutputEntry>>(result.Lines);
			return Result.Fail<List<OutputEntry>, List<OutputEntry>>(result.Lines);
		}

		public Result<Process> Start(string exePath, IEnumerable<string> parameters)
		{
			// An exception thrown while starting becomes a failed Result rather than propagating.
			return Result.Try(() =>
			{
				var argumentsString = string.Join(" ", parameters);
				return ProcessUtils.StartHiddenApp(exePath, argumentsString);
			});
		}
	}
}
