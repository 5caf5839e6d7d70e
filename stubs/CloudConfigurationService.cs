// Stand-in for the cloud configuration service behind the transport. Its state is cloud.json in
// the host's data folder: one object per module id, and "ExchangeDisabled".
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.iikoTransport.Contracts;
using Brarovo.Front.Api.iikoTransport.Contracts.Exceptions;
using iikoTransport.Utils;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.iikoTransport.Client
{
    internal static class CloudConfigurationService
    {
        private const string HttpFailure = "iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException, iikoTransport.ServiceClient";

        private static readonly object Sync = new object();

        private static string StorePath => Path.Combine(PluginContext.DataFolder, "cloud.json");

        public static Response Handle(string route, string body)
        {
            var message = JObject.Parse(body);
            var id = (string)message["ModuleId"] ?? string.Empty;
            lock (Sync)
            {
                var store = Load();
                // While the store says so, the transport refuses every call.
                if (store.Value<bool?>("ExchangeDisabled") == true)
                {
                    return new Response(new { Message = "Exchange is disabled." }.ToJson(), typeof(ExchangeDisabledException).AssemblyQualifiedName);
                }

                var module = store[id] as JObject;
                switch (route)
                {
                    case "/api/v1/front-plugins/get-settings":
                        if (int.TryParse(id, out var moduleId))
                        {
                            var push = new JObject
                            {
                                ["ModuleId"] = moduleId,
                                ["SchemaHash"] = module?["SchemaHash"],
                                ["Version"] = module?["Version"],
                                ["ForceRestart"] = module?.Value<bool?>("ForceRestart") ?? false,
                                ["Configuration"] = module?["Config"],
                                ["OverwriteToken"] = module?["OverwriteToken"]
                            }.ToString();
                            // In this stub the settings are not sent by a remote service: they are
                            // passed, on a thread-pool task in this process, to every connected
                            // cloud operation named SetConfiguration.
                            Task.Run(() => CloudContext.Call("SetConfiguration", push));
                        }

                        return new Response(string.Empty, null);
                    case "/api/v1/front-plugins/update-settings-schema":
                        if (module == null)
                        {
                            store[id] = module = new JObject();
                        }

                        foreach (var name in new[] { "PluginName", "Version", "Schema", "SchemaHash" })
                        {
                            module[name] = message[name];
                        }

                        break;
                    case "/api/v1/front-plugins/update-settings" when module?.GetValue("Schema") is JObject:
                        module["Config"] = message["Config"];
                        break;
                    case "/api/v1/front-plugins/settings-update-state" when module != null:
                        module["State"] = message["State"];
                        module["Details"] = message["Details"];
                        break;
                    default:
                        return new Response(new { ResponseBody = $"Nothing at {route} for module '{id}'.", StatusCode = 404 }.ToJson(), HttpFailure);
                }

                File.WriteAllText(StorePath, store.ToString());
                return new Response(string.Empty, null);
            }
        }

        private static JObject Load() => File.Exists(StorePath) ? JObject.Parse(File.ReadAllText(StorePath)) : new JObject();
    }
}
