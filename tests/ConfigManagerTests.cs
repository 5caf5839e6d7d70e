/*
 * Runs ConfigManager end to end in a HostTest folder, with plugins from plugins.json, settings
 * from each plugin's .config file and the cloud side as the cloud.json store. Most tests prepare
 * that store, run the manager until it reports its first state, then check the state, the config
 * file and the store. Run(states => states.Any()) is that stop-at-first-state form.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Brarovo.Front.ConfigManagement;
using Brarovo.Front.ConfigManagement.Common;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.ConfigManagement.Common.PluginConfigurationState;

namespace Brarovo.Front.Tests
{
    public class ConfigManagerTests : HostTest
    {
        [Fact]
        public void PublishesSchemaButNotForDevelopmentPlugin()
        {
            AddPlugin(1);
            AddPlugin(2, development: true);

            Run();

            // The expected hash is 1.0.0, a plus sign and 32 uppercase hex digits, while Version
            // is the installed version from plugins.json.
            Assert.Matches(@"^1\.0\.0\+[0-9A-F]{32}$", (string)Cloud["1"]["SchemaHash"]);
            Assert.Equal("1.0.0.0", (string)Cloud["1"]["Version"]);
            // appSettings values are text, so Limit is expected as a string type although its
            // value is 5.
            Assert.Equal("string", (string)Cloud["1"]["Schema"]["properties"]["Limit"]["type"]);
            Assert.Null(Cloud["2"]);
        }

        [Fact]
        public void UploadsLocalSettingsThenAppliesPushedOnes()
        {
            Baseline();
            EditCloud(cloud => cloud["1"]["Config"]["Greeting"] = "Hola");

            Assert.Equal(new[] { Updated }, Run(states => states.Any()));
            Assert.Contains("value=\"Hola\"", File.ReadAllText(Path.Combine(Folder, "P1.dll.config")));
            Assert.Equal("Updated", (string)Cloud["1"]["State"]);

            // With the store unchanged, a second run is expected to report PendingEngineUpdate
            // instead of applying again.
            Assert.Equal(new[] { PendingEngineUpdate }, Run(states => states.Any()));

            EditCloud(cloud => cloud["1"]["ForceRestart"] = true);
            Assert.Equal(new[] { PendingRestart }, Run(states => states.Any()));
        }

        [Fact]
        public void RefusesPushedSettingsOverHandEditsUnlessTokenMatches()
        {
            Baseline();
            var config = Path.Combine(Folder, "P1.dll.config");
            File.WriteAllText(config, Settings.Replace("\"5\"", "\"7\""));
            EditCloud(cloud => cloud["1"]["Config"]["Greeting"] = "Hola");

            Assert.Equal(new[] { Error }, Run(states => states.Any()));
            Assert.DoesNotContain("Hola", File.ReadAllText(config));
            var details = Cloud["1"]["Details"];
            // The error details are expected to carry the file's current values, including the
            // hand-edited Limit of 7.
            Assert.Equal("7", (string)details["Configuration"]["Limit"]);

            EditCloud(cloud => cloud["1"]["OverwriteToken"] = "other");
            Assert.Equal(new[] { Error }, Run(states => states.Any()));

            // Echoing the Fingerprint from the first error's details is the token the test expects
            // to allow the overwrite.
            EditCloud(cloud => cloud["1"]["OverwriteToken"] = details["Fingerprint"]);
            Assert.Equal(new[] { Updated }, Run(states => states.Any()));
            Assert.Contains("Hola", File.ReadAllText(config));
        }

        [Theory]
        [InlineData("99.0.0+00", "1.0.0.0", PendingEngineUpdate)]
        [InlineData("not a version", "1.0.0.0", PendingEngineUpdate)]
        [InlineData("1.0.0+00", "2.0.0.0", PendingPluginUpdate)]
        public void WaitsForNewerEngineOrPlugin(string hash, string version, PluginConfigurationState expected)
        {
            AddPlugin(1);
            EditCloud(cloud => cloud["1"] = new JObject { ["SchemaHash"] = hash, ["Version"] = version });

            Assert.Equal(new[] { expected }, Run(states => states.Any()));
            Assert.Equal(hash, (string)Cloud["1"]["SchemaHash"]);
        }

        [Fact]
        public void SkipsSuppressedAndUnconfigurablePlugins()
        {
            // Module 10000, a plugin without a config file and one with no appSettings are
            // expected to leave nothing in the store or the schema cache.
            AddPlugin(10000);
            AddPlugin(3, config: null);
            AddPlugin(4, config: "<configuration />");

            Run();

            Assert.Empty(Cloud.Properties());
            Assert.Empty(Directory.GetFiles(Path.Combine(Folder, "schema-cache")));
        }

        [Fact]
        public async Task ResolvesUnconfigurablePluginAgainOnNextRun()
        {
            // One manager runs twice: first with no config file for 500 ms, then for 2.5 seconds
            // after the file is written.
            var assembly = AddPlugin(3, config: null);
            using var manager = new ConfigManager(Folder);
            await manager.ConfigurePluginsAsync(token: new CancellationTokenSource(500).Token);

            File.WriteAllText(assembly + ".config", Settings);
            await manager.ConfigurePluginsAsync(token: new CancellationTokenSource(2500).Token);

            Assert.NotNull(Cloud["3"]?["SchemaHash"]);
        }

        [Fact]
        public void KeepsProviderCacheUntilPluginIsRebuilt()
        {
            var assembly = AddPlugin(1);
            // The file name carries the module id padded to twelve digits, here 1 as 000000000001.
            var cacheFile = Path.Combine(Folder, "schema-cache", "cache-000000000001.json");
            Run();
            var firstId = (string)JObject.Parse(File.ReadAllText(cacheFile))["Id"];

            // Overwriting P1.dll with another assembly changes its module version id, which the
            // cache Id is expected to follow.
            File.Copy(typeof(CloudApiClient).Assembly.Location, assembly, true);
            Run();

            var secondId = (string)JObject.Parse(File.ReadAllText(cacheFile))["Id"];
            Assert.NotEqual(firstId, secondId);
            Assert.Equal(typeof(CloudApiClient).Assembly.ManifestModule.ModuleVersionId.ToString(), secondId);
        }

        [Fact]
        public async Task UsesClientFactoryNamedByEnvironment()
        {
            // The two variables name the assembly file and full type name of the factory to use
            // instead of the default.
            Environment.SetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_ASM_PATH", typeof(AltFactory).Assembly.Location);
            Environment.SetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_TYPE", typeof(AltFactory).FullName);
            try
            {
                var manager = new ConfigManager(Folder);
                var error = await Assert.ThrowsAsync<NotImplementedException>(() => manager.ConfigurePluginsAsync());
                Assert.Equal(nameof(AltFactory), error.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_ASM_PATH", null);
                Environment.SetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_TYPE", null);
            }
        }

        [Fact]
        public void DisposeDisconnectsStartedClientAndSkipsUnstartedOne()
        {
            new ConfigManager(Folder).Dispose();

            Run();

            // Run disposes its manager, after which the transport is expected to be disconnected
            // again.
            Assert.Throws<ConnectionNotInitializedException>(() => new CloudApiClient().CallWeb("/unknown", new { ModuleId = 1 }));
        }

        [Fact]
        public async Task RefusesHostWithoutMainTerminal()
        {
            // With the host's data folder cleared, the run is expected to fail with
            // NotSupportedException.
            PluginContext.DataFolder = null;
            var manager = new ConfigManager(Folder);

            await Assert.ThrowsAsync<NotSupportedException>(() => manager.ConfigurePluginsAsync());
        }

        public sealed class AltFactory : IConfigurationServiceClientFactory
        {
            public Task<IConfigurationServiceClient> CreateClientAsync(CancellationToken token = default)
                => throw new NotImplementedException(nameof(AltFactory));
        }
    }
}
