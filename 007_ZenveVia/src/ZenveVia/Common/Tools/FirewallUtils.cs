/*
 * Manages Windows Firewall entries through its COM interfaces: program rules through
 * INetFwPolicy2, open ports through INetFwMgr's current profile. Each COM object is created
 * through a ComRAII wrapper inside a using block. Every method that changes rules or ports first
 * checks that MpsSvc is running and returns without doing anything otherwise. The two path queries
 * skip that check.
 */
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace ZenveVia.Common.Tools
{
	public class FirewallUtils
	{
		public enum Protocol
		{
			Tcp = 0,
			Udp
		}

		/// <summary>
		/// True only when MpsSvc reports Running; any other status, including pending states,
		/// counts as not started.
		/// </summary>
		public static bool IsServiceStarted()
		{
			using (var servceController = new ServiceController("MpsSvc"))
			{
				return servceController.Status == ServiceControllerStatus.Running;
			}
		}

		/// <summary>
		/// A stopped service counts as disabled without asking the manager. Otherwise the current
		/// profile's FirewallEnabled flag decides.
		/// </summary>
		public static bool IsFirewallEnabled()
		{
			if (!IsServiceStarted())
				return false;

			using (var manager = GetFirewallManager())
			{
				return manager.Instance.LocalPolicy.CurrentProfile.FirewallEnabled;
			}
		}

		public static bool ApplicationIsAddedByPath(string executablePath)
		{
			using (var policy = GetFirewallPolicy())
			{
				return GetAddedAplicationsByPath(policy.Instance, executablePath).Any();
			}
		}

		public static int AddedApplicationCountByPath(string executablePath)
		{
			using (var policy = GetFirewallPolicy())
			{
				return GetAddedAplicationsByPath(policy.Instance, executablePath).Count();
			}
		}

		/// <summary>
		/// Brings each rule already named name into line: enabled, pointing at executablePath,
		/// Allow, and Profiles set to int.MaxValue. It then adds rules only for directions that no
		/// such rule covers. Example: one existing inbound rule leaves addIncoming false, so only
		/// an outbound rule is added. With no matching rules, both rules are added.
		/// </summary>
		public static void AddApplication(string name, string executablePath)
		{
			if (!IsServiceStarted())
				return;

			var addIncoming = true;
			var addOutgoing = true;

			using (var policy = GetFirewallPolicy())
			{
				foreach (var rule in GetAddedAplicationsByName(policy.Instance, name))
				{
					if (!rule.Enabled)
						rule.Enabled = true;
					
					if (!string.Equals(rule.ApplicationName, executablePath, StringComparison.OrdinalIgnoreCase))
						rule.ApplicationName = executablePath;

					if (rule.Profiles != int.MaxValue)
						rule.Profiles = int.MaxValue;

					if (rule.Action != NET_FW_ACTION_.NET_FW_ACTION_ALLOW)
						rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

					// An existing rule in a direction clears that direction's flag.
					switch (rule.Direction)
					{
						case NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN:
							addIncoming = false;
							break;
						case NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT:
							addOutgoing = false;
							break;
					}
				}

				if (addIncoming)
					AddApplication(policy.Instance, name, executablePath, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN);

				if (addOutgoing)
					AddApplication(policy.Instance, name, executablePath, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT);
			}
		}

		public static void RemoveApplicationByName(string name)
		{
			if (!IsServiceStarted())
				return;

			using (var policy = GetFirewallPolicy())
			{
				// Remove takes only a name, so matching rules are counted first and Remove is
				// called once per counted rule.
				var nameRulesCount = policy.Instance.Rules.OfType<INetFwRule>().Count(rule => rule.Name == name);
				for (var i = 0; i < nameRulesCount; i++)
					policy.Instance.Rules.Remove(name);
			}
		}

		public static void RemoveApplicationByPath(string executablePath)
		{
			if (!IsServiceStarted())
				return;

			using (var policy = GetFirewallPolicy())
			{
				// ToList fixes the set of matches before the loop renames and removes rules from
				// that same collection.
				var rules = GetAddedAplicationsByPath(policy.Instance, executablePath).ToList();
				foreach (var rule in rules)
				{
					// Rules are removed by name only, so the rule first gets a name no other rule has.
					rule.Name = Guid.NewGuid().ToString();
					policy.Instance.Rules.Remove(rule.Name);
				}
			}
		}

		public static void AddPort(string name, int port, Protocol protocol)
		{
			if (!IsServiceStarted())
				return;

			using (var manager = GetFirewallManager())
			{
				// A port already open for the same protocol is left as is, so no duplicate is
				// added; the name is not compared.
				if (PortIsAuthorized(manager.Instance, port, protocol))
					return;

				using (var openPort = new ComRAII<INetFwOpenPort>("HNetCfg.FwOpenPort"))
				{
					openPort.Instance.Name = name;
					openPort.Instance.Port = port;
					// Any Protocol value other than Tcp maps to UDP.
					openPort.Instance.Protocol = protocol == Protocol.Tcp
						? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP
						: NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
					openPort.Instance.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
					openPort.Instance.Enabled = true;

					manager.Instance.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort.Instance);
				}
			}
		}

		public static void RemovePort(int port, Protocol protocol)
		{
			if (!IsServiceStarted())
				return;

			using (var manager = GetFirewallManager())
			{
				var ip_protocol = protocol == Protocol.Tcp
					? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP
					: NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;

				manager.Instance.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, ip_protocol);
			}
		}

		#region private methods

		private static ComRAII<INetFwMgr> GetFirewallManager()
		{
			return new ComRAII<INetFwMgr>("HNetCfg.FwMgr");
		}

		private static ComRAII<INetFwPolicy2> GetFirewallPolicy()
		{
			return new ComRAII<INetFwPolicy2>("HNetCfg.FwPolicy2");
		}

		private static ComRAII<INetFwRule> GetFirewallRule(string name, string executablePath, NET_FW_RULE_DIRECTION_ direction)
		{
			// The initializer sets properties on the wrapped Instance. New rules are always Allow
			// and enabled, and no Profiles value is set here.
			return new ComRAII<INetFwRule>("HNetCfg.FWRule")
			{
				Instance =
				{
					Name = name,
					ApplicationName = executablePath,
					Direction = direction,
					Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW,
					Enabled = true,
				},
			};
		}

		private static IEnumerable<INetFwRule> GetAddedAplicationsByPath(INetFwPolicy2 policy, string executablePath)
		{
			// Paths match case-insensitively. The query is lazy, so it reads the live rule
			// collection each time it is enumerated.
			return policy.Rules.OfType<INetFwRule>().Where(rule =>
				string.Equals(rule.ApplicationName, executablePath, StringComparison.OrdinalIgnoreCase));
		}

		private static IEnumerable<INetFwRule> GetAddedAplicationsByName(INetFwPolicy2 policy, string name)
		{
			// Names match with ==, an ordinal case-sensitive comparison, unlike the path lookup.
			return policy.Rules.OfType<INetFwRule>().Where(rule => rule.Name == name);
		}

		private static void AddApplication(INetFwPolicy2 policy, string name, string executablePath, NET_FW_RULE_DIRECTION_ direction)
		{
			using (var rule = GetFirewallRule(name, executablePath, direction))
			{
				policy.Rules.Add(rule.Instance);
			}
		}

		private static bool PortIsAuthorized(INetFwMgr manager, int port, Protocol protocol)
		{
			var ip_protocol = protocol == Protocol.Tcp
				? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP
				: NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;

			return manager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Cast<INetFwOpenPort>()
				.Any(a => a.Port == port && a.Protocol == ip_protocol);
		}
		#endregion
	}
}
