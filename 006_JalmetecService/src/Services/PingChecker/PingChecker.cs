/*
 * Runs one configured reachability check in a background loop and raises a server alert when the
 * check keeps failing. Start launches Loop on a task, and each pass calls Check, which chooses an
 * ICMP ping or an HTTP GET by the check type. Loop records when a run of failures began. Once
 * failures have lasted at least ScheduleValue seconds, it sends an alert through the server API
 * and waits ReArmAfter seconds before checking again. Stop cancels the shared token source, which
 * ends the loop at its next cancellation check or delay.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;

namespace Jalmetec.Service.Services.PingChecker
{
    public class PingChecker
    {
        private readonly PingCheck pingCheck;
        private readonly IServerApi api;
        private readonly ZenveVia.Common.Tools.Logging.SystemCheckLogger logger = new ZenveVia.Common.Tools.Logging.SystemCheckLogger();
        /// <summary>
        /// Created per checker and disposed by Loop when it exits, so one instance covers a single
        /// Start/Stop lifetime.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        public PingChecker(PingCheck pingCheck, IServerApi api)
        {
            this.pingCheck = pingCheck;
            this.api = api;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public void Start()
        {
            // Loop is async void, so the task returned by StartNew completes when Loop reaches its
            // first await; exceptions stay inside Loop's own handlers and never reach that task.
            Task.Factory.StartNew(() => Loop(cancellationTokenSource.Token), cancellationTokenSource.Token);
        }

    public string Name => pingCheck.Name;

        async void Loop(CancellationToken token)
        {
            try
            {
                logger.Write("Start system/ping checker `" + pingCheck.Name + "`, type: " + pingCheck.CheckType, Splat.LogLevel.Info);
                // Null while checks succeed; it is set at the first failure of a run and cleared
                // by the next success or by an alert.
                DateTime? firstErrorTime = null;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (await Check())
                    {
                        if (firstErrorTime.HasValue)
                        {
                            logger.Write("[" + pingCheck.Name + "] back to success.", Splat.LogLevel.Warn);
                        }
                        firstErrorTime = null;
                    }
                    else if (!firstErrorTime.HasValue)
                    {
                        firstErrorTime = DateTime.Now;
                        logger.Write("[" + pingCheck.Name + "] First warning detected.", Splat.LogLevel.Warn);
                    }

                    // Alerts only when failures persist. Example: with ScheduleValue 60, a failure
                    // at 0s sets firstErrorTime but the elapsed time is near 0, so the loop waits
                    // 60s; if the next pass also fails, the elapsed time is at least 60 and the
                    // alert fires.
                    if (firstErrorTime.HasValue && (DateTime.Now - firstErrorTime.Value).TotalSeconds >= pingCheck.ScheduleValue)
                    {
                        await api.SendRmmAlert("system_check_trigger", "Alarm for trigger `" + Name + "`");
                        logger.Write($"[{pingCheck.Name}] AlarmInvoked. Waiting for {pingCheck.ReArmAfter} sec.", Splat.LogLevel.Warn);
                        // Clearing the start time here means the first failure after the re-arm
                        // wait opens a new window instead of alerting at once.
                        firstErrorTime = null;
                        await Task.Delay(TimeSpan.FromSeconds(pingCheck.ReArmAfter), token);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(pingCheck.ScheduleValue), token);
                }
            }
            catch (OperationCanceledException e)
            {
                // Separates cancellation through this checker's own token, which is the normal
                // Stop path, from a cancellation raised by some other token.
                if (e.CancellationToken.Equals(token))
                {
                    Serilog.Log.Debug("System/ping check has been cancelled: {pingCheckName}", pingCheck.Name);
                }
                else
                {
                    Serilog.Log.Error(e, "OperationCanceledException from different token during system check: {pingCheckName}`.", pingCheck.Name);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Unhandled exception during system/ping check `{pingCheckName}`.", pingCheck.Name);
            }
            finally
            {
                cancellationTokenSource.Dispose();
            }
        }

        public async Task<bool> Check()
        {
            // Any check type other than the exact string "ping" falls through to the HTTP check.
            return pingCheck.CheckType == "ping" ? await SystemPing() : await HttpPing();
        }

        async Task<bool> SystemPing()
        {
            var ping = new System.Net.NetworkInformation.Ping();
            try
            {
                // The timeout argument is in milliseconds.
                var replay = await ping.SendPingAsync(pingCheck.RemoteHost, 5000);
                var success = replay.Status == IPStatus.Success;
                logger.Write(string.Format("[{0}] ping to {1}: {2}", Name, pingCheck.RemoteHost, success), Splat.LogLevel.Info);
                return success;
            }
            catch
            {
                // Any exception from the ping, such as a host that cannot be resolved, counts as a
                // failed check and does not end the loop.
                logger.Write("[" + Name + "] ping to " + pingCheck.RemoteHost + ": error", Splat.LogLevel.Info);
                return false;
            }
            finally
            {
                ping.Dispose();
            }
        }

        async Task<bool> HttpPing()
        {
            var client = WebClientUtils.Create();
            try
            {
                var url = pingCheck.RemoteHost;
                if (!url.StartsWith("http"))
                {
                    url = "http://" + url;
                }

                // Only whether the download completes matters; the body is discarded.
                await client.DownloadStringTaskAsync(url);
                logger.Write("[" + Name + "] http ping to " + pingCheck.RemoteHost + ": success", Splat.LogLevel.Info);
                return true;
            }
            catch (WebException e)
            {
                string message;
                // e.Response is null for failures that have no response, such as DNS or connection
                // errors; the inner catch then falls back to the exception message.
                try
                {
                    using (var reader = new System.IO.StreamReader(e.Response.GetResponseStream()))
                    {
                        message = reader.ReadToEnd();
                    }
                }
                catch
                {
                    message = e.Message;
                }
                logger.Write(string.Format("[{0}] http  ping to {1}: error, status: {2}, message: {3}", Name, pingCheck.RemoteHost, e.Status, message), Splat.LogLevel.Info);
                return false;
            }
            catch (Exception)
            {
                logger.Write("[" + Name + "] http  ping to " + pingCheck.RemoteHost + ": error", Splat.LogLevel.Info);
                return false;
            }
            finally
            {
                client.Dispose();
            }
        }

        public void Stop()
        {
            // Only signals the token; the loop sees it at its next ThrowIfCancellationRequested or
            // inside a pending Task.Delay.
            cancellationTokenSource.Cancel();
        }
    }
}
