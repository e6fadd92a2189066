/*
 * Base for PubNub subscribers: the constructor builds a client from a subscribe key and uuid and
 * passes each received message to the overridable OnMessageCallback, and Run then subscribes to
 * the given channels. Both log and swallow exceptions, so a failed constructor can leave Client
 * null and a later Run only logs the error.
 */
using System;
using PubnubApi;
using Serilog;

namespace ZenveVia.Common.Tools
{
	public abstract class PubnubBase
	{
		protected readonly Pubnub Client;
		protected readonly string Uuid;

		protected PubnubBase(string key, string uuid)
		{
			try
			{
				Uuid = uuid;

				var config = new PNConfiguration()
				{
					SubscribeKey = key,
					Uuid = uuid
				};
				const int intervalInSec = 30;
				// The presence timeout is 30 s and the interval is 30 / 2 - 1 = 14 s.
				config.SetPresenceTimeoutWithCustomInterval(intervalInSec, (intervalInSec / 2) - 1);

				Client = new Pubnub(config);
				Client.AddListener(new SubscribeCallbackExt(
					(pubnub, message) => OnMessageCallback(message),
					(pubnub, presence) => { },
					(pubnub, status) => { }
				));
				Log.Information($"The PubNub connection is inisialized.");
			}
			catch (Exception e)
			{
				Log.Error(e, $"Error connection to PubNub for {uuid}");
			}
		}

		protected void Run(params string[] channels)
		{
			try
			{
				Client.Subscribe<string>().Channels(channels).Execute();
				Log.Information($"The PubNub channel for '{Uuid}' is executed.");
			}
			catch (Exception e)
			{
				Log.Error(e, $"Error executing the PubNub channel for {Uuid}");
			}
		}

		protected virtual void OnMessageCallback(object message)
		{
		}
	}
}
