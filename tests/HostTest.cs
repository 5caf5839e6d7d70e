/*
 * Gives each test a fresh temporary folder, set as the static PluginContext.DataFolder and deleted
 * on Dispose; since that is shared state, the assembly turns off parallel test runs. Tests add
 * plugins to plugins.json, read and edit the cloud store in cloud.json, and run a ConfigManager
 * once, collecting the states it reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Brarovo.Front.ConfigManagement.Common;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Tests
{
    /// <summary>
    /// A host data folder of its own for each test, with plugins and the cloud service's store.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Two settings, Greeting=Hello and Limit=5; tests edit Limit by replacing "5" with "7".
        /// </summary>
        protected const string Settings = "<configuration><appSettings><add key=\"Greeting\" value=\"Hello\" /><add key=\"Limit\" value=\"5\" /></appSettings></configuration>";

        protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Grows with every AddPlugin, and plugins.json is rewritten with all of it each time.
        /// </summary>
        private readonly JArray plugins = new JArray();

        protected HostTest()
        {
            PluginContext.DataFolder = Folder;
        }

        /// <summary>
        /// Read anew on every access, as an empty object when the file is missing, so each use is a
        /// snapshot later edits don't change.
        /// </summary>
        protected JObject Cloud => JObject.Parse(File.Exists(CloudPath) ? File.ReadAllText(CloudPath) : "{}");

        private string CloudPath => Path.Combine(Folder, "cloud.json");

        public void Dispose()
        {
            PluginContext.DataFolder = null;
            Directory.Delete(Folder, true);
        }

        protected string AddPlugin(int moduleId, string config = Settings, bool development = false)
        {
            var assembly = Path.Combine(Folder, $"P{moduleId}.dll");
            // The plugin assembly is a copy of the ConfigManager assembly, so it is a real PE file
            // with a module version id to read.
            File.Copy(typeof(ConfigManager).Assembly.Location, assembly);
            if (config != null)
            {
                File.WriteAllText(assembly + ".config", config);
            }

            plugins.Add(JObject.FromObject(new { ModuleId = moduleId, DisplayName = $"P{moduleId}", Version = "1.0.0.0", IsDevelopment = development, AssemblyPath = $"P{moduleId}.dll" }));
            File.WriteAllText(Path.Combine(Folder, "plugins.json"), plugins.ToString());
            return assembly;
        }

        protected void EditCloud(Action<JObject> edit)
        {
            var cloud = Cloud;
            edit(cloud);
            File.WriteAllText(CloudPath, cloud.ToString());
        }

        /// <summary>
        /// One run of the manager as a host starts it, until done holds for the reported states,
        /// or for two and a half seconds where done is null.
        /// </summary>
        protected List<PluginConfigurationState> Run(Func<List<PluginConfigurationState>, bool> done = null)
        {
            var states = new ConcurrentQueue<PluginConfigurationState>();
            // Fifteen seconds are only a safety limit when done is given; cancelling the token
            // ends the run either way.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(done == null ? 2.5 : 15));
            using (var manager = new ConfigManager(Folder))
            {
                manager.ConfigurePluginsAsync(new Recorder(state =>
                {
                    states.Enqueue(state);
                    // done sees every state reported so far, and its first true answer cancels the
                    // run.
                    if (done?.Invoke(states.ToList()) == true)
                    {
                        cancellation.Cancel();
                    }
                }), cancellation.Token).GetAwaiter().GetResult();
            }

            return states.ToList();
        }

        /// <summary>
        /// Publishes plugin 1's schema and uploads its settings.
        /// </summary>
        protected void Baseline()
        {
            AddPlugin(1);
            Run();
            Run();
            Assert.Equal("Hello", (string)Cloud["1"]["Config"]["Greeting"]);
        }

        private sealed class Recorder : IProgress<(PluginConfigurationState state, PluginDeploymentInfo info)>
        {
            private readonly Action<PluginConfigurationState> report;

            public Recorder(Action<PluginConfigurationState> report) => this.report = report;

            public void Report((PluginConfigurationState state, PluginDeploymentInfo info) value) => report(value.state);
        }
    }
}
