/*
 * Processes server-side actions whenever a PubNub message arrives on this device's channel. Run
 * subscribes to the channel named by the uuid through the base class and drains the queue once at
 * start-up. Every later message triggers another drain. ReceiveActions asks the server for the
 * current action and handles it. It then passes that action's id back to ActionQueue and works on
 * the action returned, until one with id 0 appears.
 */
using System;
using System.Linq;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public interface IPubnubService
    {
        void Run();
    }

    public class PubnubService : PubnubBase, IPubnubService
    {
        private readonly IServerApi server;
        private readonly IRebootService rebootService;
        private readonly IEngineService engineService;

        public PubnubService(IServerApi server, IRebootService rebootService, IEngineService engineService,  string uuid) : base(FileConfiguration.Pubnub, uuid)
        {
            this.server = server;
            this.rebootService = rebootService;
            this.engineService = engineService;
        }

        public void Run()
        {
            base.Run(new []{this.Uuid});
            ReceiveActions();
        }

        protected override void OnMessageCallback(object message)
        {
            ReceiveActions();
        }

        /// <summary>
        /// Because this is async void, callers neither wait for it nor see its errors, so every
        /// exception is caught here and logged with the action being handled.
        /// </summary>
        private async void ReceiveActions()
        {
            ActionResponce action = null;
            try
            {
                var actionResponce = await server.ActionQueue();
                action = actionResponce;
                while (action.Id != 0)
                {
                    Log.Information($"Processing the action from PubNub: {action}");
                    switch (action.Name)
                    {
                        case "sync":
                            await engineService.Sync();
                            break;
                        case "reboot":
                            // For reboot, the id is passed to the queue before rebooting, and the
                            // method returns without handling the action that comes back.
                            var actionResponce2 = await server.ActionQueue(action.Id);
                            action = actionResponce2;
                            this.rebootService.Reboot();
                            return;
                        // deactivate is accepted but does nothing beyond moving on to the next
                        // action.
                        case "deactivate":
                            break;
                        default:
                            Log.Error($"The {action} PubNub action is not supported.");
                            break;
                    }

                    var actionResponce3 = await server.ActionQueue(action.Id);
                    action = actionResponce3;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error processing action from PubNub: {action}");
            }
        }
    }
}
