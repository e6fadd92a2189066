// Stand-in for the agent's backend (see Program.cs): the data it keeps and the paths it answers.
// Everything it returns was sent by an earlier call or comes from the seed file; a shop API key
// is accepted only when the seed holds that shop, and device calls only for a device it created.

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class Backend
    {
        /// <summary>The lists that GET /admin/{name} shows; devices are kept by uuid apart.</summary>
        private static readonly string[] Lists = { "alerts", "activity", "logs", "tickets", "requests", "reports", "events", "screenshots", "actions" };

        private readonly string _statePath;
        private readonly string _filesPath;
        private readonly JObject _seed;
        private readonly JObject _state;

        public Backend(string dataPath, JObject seed)
        {
            _seed = seed;
            _statePath = Path.Combine(dataPath, "state.json");
            _filesPath = Path.Combine(dataPath, "files");
            Directory.CreateDirectory(_filesPath);
            _state = File.Exists(_statePath)
                ? JObject.Parse(File.ReadAllText(_statePath))
                : new JObject { ["next_id"] = 1, ["devices"] = new JObject() };
        }

        /// <summary>Called with the device uuid and {id, name} when an admin call queues an action.</summary>
        public Action<string, JObject> ActionQueued;

        public bool HasDevice(string uuid)
        {
            lock (this)
            {
                return _state["devices"][uuid] != null;
            }
        }

        public (int status, JToken reply) Handle(string method, string path, NameValueCollection query, string contentType, byte[] raw)
        {
            lock (this)
            {
                try
                {
                    var reply = Route(method, path, query, contentType, raw);
                    if (method != "GET")
                    {
                        Save();
                    }

                    return (200, reply);
                }
                catch (HttpError e)
                {
                    return (e.Status, new JObject { ["error"] = e.Message });
                }
            }
        }

        private JToken Route(string method, string path, NameValueCollection query, string contentType, byte[] raw)
        {
            var body = method == "GET" || (contentType ?? "").StartsWith("multipart/") ? new JObject() : Parse(raw);
            switch (method + " " + path)
            {
                // Installer and legacy PeltaVio calls.
                case "GET device_api/auth":
                {
                    var shop = Shop(query["shop_api_key"]);
                    return new JObject { ["language"] = shop["language"], ["branding_color"] = shop["shop"]?["branding_color"] };
                }
                case "GET device_api/sync_shop":
                    return Shop(query["shop_api_key"])["shop"];
                case "GET device_api/languages":
                    return new JObject { ["languages"] = Shop(query["shop_api_key"])["languages"] };
                case "POST device_api/device":
                    return CreateDevice(body);
                case "PUT device_api/device/addon":
                    return Set(Need(body["device_uuid"]), "addon", body);
                case "GET device_api/sync_device":
                {
                    var device = Need(query["device_uuid"]);
                    return new JObject { ["shop"] = ShopOf(device)["shop"], ["device"] = DeviceJson(device) };
                }
                case "PUT device_api/device":
                    return Set(Need(body["uuid"]), "windows_update", body);
                case "POST device_api/request_help":
                    Need(body["device_uuid"]);
                    return new JObject { ["id"] = Add("requests", body)["id"] };
                case "PUT device_api/request_screenshot":
                    Need(query["uuid"]);
                    return Add("screenshots", new JObject
                    {
                        ["device_uuid"] = query["uuid"], ["request_id"] = query["id"], ["kind"] = "request",
                        ["file"] = SaveFile("screenshot", FilePart(contentType, raw)),
                    });
                case "PUT device_api/pm_status":
                    return Set(Need(body["device_uuid"]), "pm_status", body["patch_management"]);
                case "POST logdump":
                    Need(body["uuid"]);
                    body["device_uuid"] = body["uuid"];
                    return Add("logs", body);

                // ServerApi (006), base Settings.Url; logdump above is its SendLogDump at LogDumperUrl.
                case "GET device_api/device_options":
                    return Options(Need(query["device_uuid"]));
                case "GET device_api/active_status":
                {
                    var device = Need(query["device_uuid"]);
                    return new JObject { ["active"] = device["active"], ["uninstalled"] = device["uninstalled"] };
                }
                case "POST device_api/heartbeat_screenshot":
                    Need(body["device_uuid"]);
                    return Add("screenshots", new JObject
                    {
                        ["device_uuid"] = body["device_uuid"], ["kind"] = "heartbeat",
                        ["file"] = SaveFile("heartbeat", Base64((string)body["screenshot"])),
                    });
                case "PUT device_api/system_information":
                    return Set(Need(body["uuid"]), "system_information", body);
                case "PUT device_api/updates_information":
                    return Set(Need(body["device_uuid"]), "updates_information", body["patches"]);
                case "PUT device_api/version":
                    return Set(Need(body["device_uuid"]), "version", body["version"]);
                case "POST device_api/script_report":
                    Need(body["device_uuid"]);
                    body["kind"] = "script";
                    return Add("reports", body);
                case "POST device_api/network_discovery":
                    Need(body["device_uuid"]);
                    body["kind"] = "network_discovery";
                    return Add("reports", body);
                case "POST device_api/rmm_alert":
                    Need(body["device_uuid"]);
                    body["cleared"] = false;
                    return new JObject { ["id"] = Add("alerts", body)["id"] };
                case "POST device_api/asset_field":
                case "POST api/brinefen_device/custom_fields/set_asset_field":
                {
                    var fields = (JObject)(Need(body["device_uuid"])["asset_fields"] ??= new JObject());
                    fields[(string)body["field_name"] ?? ""] = body["field_value"];
                    return fields;
                }
                case "POST device_api/triggers":
                    return Triggers(body);
                case "POST device_api/action_queue":
                    return ActionQueue(body);

                // Brinefen direct API (BrinefenDirectApi), keyed by the device uuid it sends.
                case "POST api/brinefen_device/rmm_alerts/log_activity":
                    Need(body["device_uuid"]);
                    return Add("activity", body);
                case "POST api/brinefen_device/rmm_alerts/clear_alert":
                    Need(body["device_uuid"]);
                    return new JObject
                    {
                        ["cleared"] = ClearAlerts((string)body["device_uuid"], alert => (string)alert["trigger"] == (string)body["alert_type"]
                                                  && (int?)alert.SelectToken("properties.monitor_id") == (int?)body["monitor_id"]),
                    };
                case "POST api/brinefen_device/webroot_events/install_completed":
                    Need(body["device_uuid"]);
                    body["kind"] = "webroot_install_completed";
                    return Add("events", body);
                case "POST api/brinefen_device/bitdefender_events/install_completed":
                    Need(query["uuid"]);
                    return Add("events", new JObject
                    {
                        ["device_uuid"] = query["uuid"], ["kind"] = "bitdefender_install_completed", ["error_code"] = query["error_code"],
                    });
                case "POST api/brinefen_device/tickets":
                    return CreateTicket(body);

                // Admin paths for tests and humans.
                case "GET admin":
                    return new JObject(Lists.Select(name => new JProperty(name, List(name).Count)))
                    {
                        ["devices"] = ((JObject)_state["devices"]).Count,
                    };
                case "GET admin/devices":
                    return _state["devices"];
                case "POST admin/actions":
                    return QueueAction(body);
            }

            var segments = path.Split('/');
            if (method == "POST" && segments.Length == 5 && path.StartsWith("api/brinefen_device/tickets/")
                && (segments[4] == "add_comment" || segments[4] == "attach_file_url"))
            {
                Need(body["device_uuid"]);
                var ticket = List("tickets").FirstOrDefault(t => (string)t["id"] == segments[3])
                             ?? throw new HttpError(404, $"no ticket {segments[3]}");
                var list = (JArray)(ticket[segments[4] == "add_comment" ? "comments" : "attachments"] ??= new JArray());
                body["received_at"] = Now();
                list.Add(body);
                return body;
            }

            if (segments.Length == 3 && segments[0] == "admin" && segments[1] == "devices")
            {
                var device = Need(segments[2]);
                return method == "POST" ? UpdateDevice(device, body) : device;
            }

            if (method == "GET" && segments.Length == 2 && segments[0] == "admin" && Lists.Contains(segments[1]))
            {
                var deviceUuid = query["device_uuid"];
                return new JArray(List(segments[1]).Where(entry => deviceUuid == null || (string)entry["device_uuid"] == deviceUuid));
            }

            throw new HttpError(404, $"no path {method} /{path}");
        }

        private JObject CreateDevice(JObject body)
        {
            var apiKey = (string)body["apiKey"];
            var shop = Shop(apiKey);
            var sent = body["device"] as JObject ?? new JObject();
            var uuid = Guid.NewGuid().ToString();
            var computerUuid = string.IsNullOrWhiteSpace((string)sent["computer_uuid"]) ? Guid.NewGuid().ToString() : (string)sent["computer_uuid"];
            var applications = sent["applications"];
            sent.Remove("applications");

            // The device's fields as DeviceOptions.Device reads them: the shop's defaults, then
            // what the installer sent.
            var device = (JObject)(shop["device"]?.DeepClone() ?? new JObject());
            device.Merge(sent);
            device["uuid"] = uuid;
            device["computer_uuid"] = computerUuid;

            _state["devices"][uuid] = new JObject
            {
                ["uuid"] = uuid, ["computer_uuid"] = computerUuid, ["api_key"] = apiKey, ["created_at"] = Now(),
                ["active"] = true, ["uninstalled"] = false, ["customer_name"] = body["customer_name"],
                ["device"] = device, ["options"] = new JObject(), ["applications"] = applications,
            };
            return new JObject { ["uuid"] = uuid, ["computer_uuid"] = computerUuid };
        }

        /// <summary>An admin call: sets active/uninstalled and merges "device" and "options" into the device's own.</summary>
        private JObject UpdateDevice(JObject device, JObject body)
        {
            foreach (var flag in new[] { "active", "uninstalled" })
            {
                if (body[flag] != null)
                {
                    device[flag] = (bool)body[flag];
                }
            }

            ((JObject)device["device"]).Merge(body["device"], new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            ((JObject)device["options"]).Merge(body["options"], new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return device;
        }

        /// <summary>DeviceOptions as ServerApi.GetDeviceOptions reads it: the shop's options from the seed, then the device's own.</summary>
        private JObject Options(JObject device)
        {
            var shop = ShopOf(device);
            var options = new JObject { ["shop"] = shop["shop"]?.DeepClone(), ["device"] = DeviceJson(device) };
            var merge = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace };
            options.Merge(shop["options"]?.DeepClone(), merge);
            options.Merge(device["options"].DeepClone(), merge);
            return options;
        }

        private static JObject DeviceJson(JObject device)
        {
            var json = (JObject)device["device"].DeepClone();
            json["active"] = device["active"];
            return json;
        }

        /// <summary>
        /// ServerApi.SendTrigger and ClearTriggerAlert (TriggersApiData): a trigger mapped to
        /// {description} raises an alert, one mapped to false clears the device's open alerts of
        /// that name. Answers the id of the last alert raised.
        /// </summary>
        private JObject Triggers(JObject body)
        {
            var deviceUuid = (string)body["device_uuid"];
            Need(deviceUuid);
            JToken lastId = null;
            foreach (var trigger in (body["triggers"] as JObject ?? new JObject()).Properties())
            {
                if (trigger.Value.Type == JTokenType.Boolean && !(bool)trigger.Value)
                {
                    ClearAlerts(deviceUuid, alert => (string)alert["trigger"] == trigger.Name);
                    continue;
                }

                lastId = Add("alerts", new JObject
                {
                    ["device_uuid"] = deviceUuid, ["trigger"] = trigger.Name,
                    ["description"] = trigger.Value.SelectToken("description"), ["cleared"] = false,
                })["id"];
            }

            return new JObject { ["id"] = lastId };
        }

        private int ClearAlerts(string deviceUuid, Func<JObject, bool> match)
        {
            var open = List("alerts").Cast<JObject>()
                .Where(alert => (string)alert["device_uuid"] == deviceUuid && !(bool)alert["cleared"] && match(alert)).ToList();
            foreach (var alert in open)
            {
                alert["cleared"] = true;
                alert["cleared_at"] = Now();
            }

            return open.Count;
        }

        private JObject QueueAction(JObject body)
        {
            Need(body["device_uuid"]);
            body["status"] = "queued";
            var action = Add("actions", body);
            // The device's realtime channel, when it joined, is told that an action waits.
            ActionQueued?.Invoke((string)body["device_uuid"], new JObject { ["id"] = action["id"], ["name"] = action["name"] });
            return action;
        }

        /// <summary>
        /// ServerApi.ActionQueue: marks the completed action done (keeping its result), then hands
        /// out the device's oldest action not done yet, or {"id": 0} when none waits.
        /// </summary>
        private JObject ActionQueue(JObject body)
        {
            var deviceUuid = (string)body["device_uuid"];
            Need(deviceUuid);
            var actions = List("actions").Cast<JObject>().Where(action => (string)action["device_uuid"] == deviceUuid).ToList();
            var completed = actions.FirstOrDefault(action => (int)action["id"] == ((int?)body["completed_action_id"] ?? 0));
            if (completed != null)
            {
                completed["status"] = "done";
                completed["result"] = body["result"];
                completed["completed_at"] = Now();
            }

            var next = actions.FirstOrDefault(action => (string)action["status"] != "done");
            if (next == null)
            {
                return new JObject { ["id"] = 0 };
            }

            next["status"] = "delivered";
            return new JObject { ["id"] = next["id"], ["name"] = next["name"], ["parameters"] = next["parameters"] };
        }

        private JObject CreateTicket(JObject body)
        {
            Need(body["device_uuid"]);
            var ticket = Add("tickets", body);
            ticket["number"] = ticket["id"];
            ticket["status"] = body["customer_status"];
            ticket["comments"] = new JArray();
            ticket["attachments"] = new JArray();
            return new JObject
            {
                ["ticket"] = new JObject
                {
                    ["id"] = ticket["id"], ["number"] = ticket["number"], ["subject"] = ticket["subject"],
                    ["created_at"] = ticket["received_at"], ["problem_type"] = ticket["issue_type"], ["status"] = ticket["status"],
                },
            };
        }

        private JObject Shop(string apiKey)
        {
            return (_seed["shops"] as JArray ?? new JArray()).Cast<JObject>().FirstOrDefault(shop => apiKey != null && (string)shop["api_key"] == apiKey)
                   ?? throw new HttpError(401, "no shop with this API key");
        }

        private JObject ShopOf(JObject device) => Shop((string)device["api_key"]);

        private JObject Need(JToken deviceUuid)
        {
            var uuid = (string)deviceUuid;
            return (uuid == null ? null : _state["devices"][uuid] as JObject) ?? throw new HttpError(404, $"no device '{uuid}'");
        }

        private static JObject Set(JObject device, string name, JToken value)
        {
            device[name] = value;
            device[name + "_at"] = Now();
            return device;
        }

        private JArray List(string name) => (JArray)(_state[name] ??= new JArray());

        private JObject Add(string list, JObject entry)
        {
            entry["id"] = NextId();
            entry["received_at"] = Now();
            List(list).Add(entry);
            return entry;
        }

        private int NextId()
        {
            var id = (int)_state["next_id"];
            _state["next_id"] = id + 1;
            return id;
        }

        private string SaveFile(string prefix, byte[] bytes)
        {
            var name = $"{prefix}-{NextId()}.png";
            File.WriteAllBytes(Path.Combine(_filesPath, name), bytes);
            return name;
        }

        private void Save()
        {
            var temp = _statePath + ".tmp";
            File.WriteAllText(temp, _state.ToString());
            File.Delete(_statePath);
            File.Move(temp, _statePath);
        }

        private static string Now() => DateTime.UtcNow.ToString("o");

        private static JObject Parse(byte[] raw)
        {
            if (raw.Length == 0)
            {
                return new JObject();
            }

            try
            {
                return JToken.Parse(Encoding.UTF8.GetString(raw)) as JObject ?? throw new HttpError(400, "body is not a JSON object");
            }
            catch (JsonReaderException e)
            {
                throw new HttpError(400, "body is not JSON: " + e.Message);
            }
        }

        private static byte[] Base64(string text)
        {
            try
            {
                return Convert.FromBase64String(text ?? "");
            }
            catch (FormatException)
            {
                throw new HttpError(400, "screenshot is not base64");
            }
        }

        /// <summary>The first file part of a multipart/form-data body (ScreenCapture.PostSnapshot sends one).</summary>
        private static byte[] FilePart(string contentType, byte[] raw)
        {
            var at = (contentType ?? "").IndexOf("boundary=", StringComparison.Ordinal);
            if (at < 0)
            {
                throw new HttpError(400, "multipart body expected");
            }

            var boundary = "--" + contentType.Substring(at + "boundary=".Length).Trim('"');
            // Latin-1 maps each byte to one char, so string offsets are byte offsets.
            var text = Encoding.GetEncoding(28591).GetString(raw);
            var start = text.IndexOf("\r\n\r\n", Math.Max(0, text.IndexOf(boundary, StringComparison.Ordinal)), StringComparison.Ordinal) + 4;
            var end = text.IndexOf("\r\n" + boundary, Math.Max(0, start), StringComparison.Ordinal);
            if (start < 4 || end < start)
            {
                throw new HttpError(400, "no file part in the multipart body");
            }

            var bytes = new byte[end - start];
            Array.Copy(raw, start, bytes, 0, bytes.Length);
            return bytes;
        }

        private class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}
