/*
 * Replaces the whole set of running ping checkers with a new set built from a list of check
 * definitions. Under a lock, it stops and removes every current checker, then creates and starts
 * one checker per new definition, so overlapping calls do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api;

namespace Jalmetec.Service.Services.PingChecker
{
    public class PingCheckerService : IPingCheckerService
    {
        private readonly IServerApi _api;
        private readonly List<PingChecker> _runningPingChecks = new List<PingChecker>();

        public PingCheckerService(IServerApi api)
        {
            _api = api;
        }

        public void DoChecks(PingCheck[] newPingChecks)
        {
            // A null list leaves the running checkers untouched, while an empty array stops all of
            // them and starts none.
            if (newPingChecks == null) return;
            SyncProgressService.Current.SetStatus($"Setting up system/ping checks ({newPingChecks.Length})");
            Serilog.Log.Information("Do new system/ping checks: {newPingCheckNames}.", string.Join(", ", newPingChecks.Select(p => p.Name)));
            try
            {
                lock (_runningPingChecks)
                {
                    if (_runningPingChecks.Any())
                    {
                        Serilog.Log.Debug("Cancelling existing system/ping checks: {runningPingCheckNames}.", string.Join(", ", _runningPingChecks.Select(p => p.Name)));
                        _runningPingChecks.ForEach(p => p.Stop());
                        _runningPingChecks.Clear();
                    }

                    foreach (var pingCheck in newPingChecks)
                    {
                        var checker = new PingChecker(pingCheck, _api);
                        checker.Start();
                        _runningPingChecks.Add(checker);
                    }
                }
            }
            catch (Exception e)
            {
                // If a failure happens partway through, the list holds only the checkers started
                // before it.
                Serilog.Log.Error(e, "Can't start system/ping checks");
            }
        }
    }
}
