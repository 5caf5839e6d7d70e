/*
 * Keeps plugin settings in step with a remote configuration service through a client that is
 * created once, lazily. ConfigurePluginsAsync waits for that client and subscribes to its settings
 * updates. It then queries settings for each eligible plugin and stays subscribed until its token
 * is cancelled. Each update goes to OnClientUpdateSettings, which compares schema hashes and
 * versions to decide one outcome: wait for an update, push the local schema, upload local
 * settings, report a conflicting manual edit, or apply the remote settings. It reports the result
 * to both the service and the caller. Dispose cancels client creation and disposes the client if
 * creation was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using NuGet.Versioning;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.Common;
using Brarovo.Front.ConfigManagement.Extensions;

namespace Brarovo.Front.ConfigManagement
{
    public sealed class ConfigManager : IDisposable
    {
        /// <summary>
        /// Cancels the factory's client creation. The constructor's lambda reads it and Dispose
        /// cancels it.
        /// </summary>
        private readonly CancellationTokenSource ctsClientCreation = new CancellationTokenSource();
        /// <summary>
        /// The factory runs on the first access to Value, and every later await reuses the same
        /// task.
        /// </summary>
        private readonly AsyncLazy<IConfigurationServiceClient> asyncClient;
        private readonly ConfigProviderCache providerCache;

        /// <summary>
        /// Module ids that ConfigurePluginsAsync never queries. OnClientUpdateSettings does not
        /// consult this list.
        /// </summary>
        private readonly int[] suppressRemoteConfigPluginModules;

        public ConfigManager(string workDirPath)
            : this(workDirPath, GetConfigurationServiceClientFactory())
        {
        }

        /// <summary>
        /// The factory is stored only inside the lazy client, so no connection is attempted until
        /// ConfigurePluginsAsync or Dispose touches it.
        /// </summary>
        public ConfigManager(string workDirPath, IConfigurationServiceClientFactory clientFactory)
        {
            if (workDirPath == null)
            {
                throw new ArgumentNullException(nameof(workDirPath));
            }

            if (clientFactory == null)
            {
                throw new ArgumentNullException(nameof(clientFactory));
            }

            suppressRemoteConfigPluginModules = new[]
                                                {
                                                    21005108,
                                                    21023201,
                                                    21005918,
                                                    21023101,
                                                    10000,
                                                    21016318
                                                };
            // Providers are cached in a schema-cache folder under the work directory.
            providerCache = new ConfigProviderCache(Path.Combine(workDirPath, "schema-cache"));
            asyncClient = new AsyncLazy<IConfigurationServiceClient>(
                              () => clientFactory.CreateClientAsync(ctsClientCreation.Token));
        }

        /// <summary>
        /// Completes only once the token is cancelled, because the wait below ends only then. The
        /// update handler stays attached for that whole time.
        /// </summary>
        public async Task ConfigurePluginsAsync(
            IProgress<(PluginConfigurationState state, PluginDeploymentInfo info)> reporter = null,
            CancellationToken token = default)
        {
            var client = await asyncClient.Value.WithCancellation(token);
#pragma warning disable 618
            Trace.TraceInformation("Connection with configuration service is established.");
#pragma warning restore 618

            // Sends each state to the service first and to the optional caller reporter second.
            void ReportState((PluginConfigurationState state, PluginDeploymentInfo info, UpdateStateContext stateContext) args)
            {
                client.SettingsUpdateStateChanged(args.info.ModuleId, args.state.ToString(), args.stateContext);
                reporter?.Report((args.state, args.info));
            }

            // Progress<T> posts ReportState to the context captured here, or to the thread pool if
            // there is none. Reports therefore arrive asynchronously after OnClientUpdateSettings
            // calls Report.
            var internalReporter = new Progress<(PluginConfigurationState state, PluginDeploymentInfo info, UpdateStateContext stateContext)>(ReportState);

            void OnUpdateSettings(int id, string hash, string version, bool restart, JObject config, string overwriteToken)
            {
                this.OnClientUpdateSettings(id, hash, version, restart, config, internalReporter, overwriteToken);
            }

            // Subscribing before the queries below means that updates raised in answer to them can
            // reach the handler.
            client.OnUpdateSettings += OnUpdateSettings;
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                // If the token is already cancelled, Register runs the callback at once, so the
                // wait below ends immediately after the queries.
                using (var finalization = token.Register(() => tcs.SetResult(true)))
                {
                    // Queries run in parallel. Plugins without a cached provider are skipped and
                    // get no query.
                    PluginManagementService.GetPlugins()
                                           .Where(info => !suppressRemoteConfigPluginModules.Contains(info.ModuleId))
                                           .AsParallel()
                                           .ForAll(info =>
                                                   {
                                                       if (!providerCache.TryGetProvider(info, out var provider))
                                                       {
                                                           return;
                                                       }

                                                       client.QuerySettings(info.ModuleId);
                                                   });

                    await tcs.Task.ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            finally
            {
                // Detaches the handler whether the wait ended by cancellation or by an exception.
                client.OnUpdateSettings -= OnUpdateSettings;
            }
        }

        /// <summary>
        /// When the client was never requested, there is nothing to cancel or dispose apart from
        /// the token source.
        /// </summary>
        public void Dispose()
        {
            if (this.asyncClient.IsValueCreated)
            {
                try
                {
                    // Cancels any creation still running, then blocks on the task. A cancelled
                    // creation surfaces as TaskCanceledException and is ignored, while a finished
                    // client is disposed if it is IDisposable.
                    this.ctsClientCreation.Cancel();
                    (this.asyncClient.Value.GetAwaiter().GetResult() as IDisposable)?.Dispose();
                }
                catch (TaskCanceledException)
                {
                }
            }

            this.ctsClientCreation.Dispose();
        }

        private static IConfigurationServiceClientFactory GetConfigurationServiceClientFactory()
        {
            // Both variables must be non-blank. The named type is then loaded from the given
            // assembly file and built with its parameterless constructor. In every other case,
            // including an unresolved type, the transport factory is used.
            var assemblyPath = Environment.GetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_ASM_PATH");
            var typeName = Environment.GetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_TYPE");

            if (!string.IsNullOrWhiteSpace(assemblyPath) && !string.IsNullOrWhiteSpace(typeName))
            {
                var assembly = Assembly.LoadFile(assemblyPath);
                var type = System.Type.GetType($"{typeName}, {assembly.FullName}");

                if (type != null)
                {
                    return (IConfigurationServiceClientFactory) Activator.CreateInstance(type);
                }
            }

            return new TransportConfigurationServiceClientFactory();
        }

        private void OnClientUpdateSettings(int id, string hash, string version, bool restart, JObject config, IProgress<(PluginConfigurationState state, PluginDeploymentInfo info, UpdateStateContext stateContext)> reporter, string overwriteToken)
        {
            var plugin = this.GetPluginInfoByModuleId(id);
            try
            {
                if (!providerCache.TryGetProvider(plugin, out var provider))
                {
#pragma warning disable 618
                    Trace.TraceError($"Remote configuration is not supported for plugin with ModuleId = {id}");
#pragma warning restore 618
                    return;
                }

                // Blocks on the shared client. The handler is attached only after that client was
                // awaited, so the task has already finished here.
                var client = this.asyncClient.GetAwaiter().GetResult();
                var schema = provider.GetSchema();
                // Hash values are NuGet versions whose metadata holds the schema digest. Only that
                // metadata decides whether the schemas differ.
                var localHash = GetSchemaHash(schema);

                // A hash the engine cannot parse means a newer format, so it waits for an engine
                // update. A null hash passes on with remoteHash null.
                if (!NuGetVersion.TryParse(hash, out var remoteHash) && hash != null)
                {
                    reporter?.Report((PluginConfigurationState.PendingEngineUpdate, plugin, default));
                    return;
                }

                // The comparison ignores case. A null remote hash counts as changed against any
                // local hash that has metadata.
                if (IsHashChanged(localHash, remoteHash))
                {
                    // NuGet version ordering ignores metadata, so only the version and release are
                    // compared. For example, remote 7.6.0+AB against local 7.5.0+CD waits for an
                    // engine update, while remote 7.4.0+AB goes on to the plugin version check.
                    if (remoteHash > localHash)
                    {
                        reporter?.Report((PluginConfigurationState.PendingEngineUpdate, plugin, default));
                        return;
                    }

                    // An unparsable remote plugin version skips this check and leads straight to
                    // pushing the local schema.
                    if (FullPluginVersion.TryParse(version, out var remoteVersion))
                    {
                        if (remoteVersion > plugin.Version)
                        {
                            reporter?.Report((PluginConfigurationState.PendingPluginUpdate, plugin, default));
                            return;
                        }

                        if (remoteVersion == plugin.Version)
                        {
                            // If version is the same but the hash is still differ
                            // it means that the schema on the remote is outdated, so update it.
                            // No return.
                        }
                    }

                    // Development plugins never push their schema. The update simply stops here.
                    if (plugin.IsDevelopment)
                    {
#pragma warning disable 618
                        Trace.TraceWarning(
                                           $"Configuration schema update is disabled for '{plugin.DisplayName}'. Plugin is under development.");
#pragma warning restore 618
                        return;
                    }

                    // The full string includes the digest metadata, so the service receives the
                    // exact hash it will send back later. No settings are applied in this call.
                    client.UpdateSchema(plugin.ModuleId, plugin.DisplayName, plugin.Version.ToString(), schema, localHash.ToFullString());
                    return;
                }

                // When the schemas match but the remote side has no settings, the local settings
                // are uploaded under the remote hash. The fingerprint is reset so the uploaded
                // state becomes the baseline.
                if (config == null)
                {
                    client.UploadSettings(plugin.ModuleId, hash, provider.GetConfiguration());
                    providerCache.ResetFingerprint(plugin);
                    return;
                }

                // A local edit that the overwrite token does not cover is not overwritten. The
                // service receives the local settings and fingerprint as a conflict.
                if (providerCache.HasManualConfigChanges(plugin, overwriteToken))
                {
                    reporter?.Report((PluginConfigurationState.Error,
                                      plugin,
                                      UpdateStateContext.Conflict(provider.GetConfiguration(), provider.GetFingerprint())));
                    return;
                }

                var configUpdated = provider.Apply(config);
                // Resetting after Apply makes the applied settings the baseline for the next
                // manual-change check.
                providerCache.ResetFingerprint(plugin);

                // restart takes priority. Otherwise a true result from Apply means
                // Updated, and false means PendingEngineUpdate.
                var state = restart ? PluginConfigurationState.PendingRestart : configUpdated ? PluginConfigurationState.Updated : PluginConfigurationState.PendingEngineUpdate;
                reporter?.Report((state, plugin, default));
            }
            catch (Exception ex)
            {
#pragma warning disable 618
                // Failures are logged and reported as Error and never rethrown, so the client that
                // raised the event does not see them.
                Trace.TraceError(ex.ToString());
#pragma warning restore 618
                reporter?.Report((PluginConfigurationState.Error, plugin, UpdateStateContext.FromException(ex)));
            }
        }

        /// <summary>
        /// Returns null when no installed plugin has the id.
        /// </summary>
        private PluginDeploymentInfo GetPluginInfoByModuleId(int moduleId)
            => PluginManagementService.GetPlugins().FirstOrDefault(info => info.ModuleId == moduleId);

        /// <summary>
        /// Serializes the schema to JSON and hashes its UTF-8 bytes with MD5. The digest is written
        /// as uppercase hex without dashes and attached as metadata to this assembly's version and
        /// release label. For example, informational version 1.2.3-beta and digest bytes AB CD give
        /// 1.2.3-beta+ABCD. Any metadata already in the informational version is dropped.
        /// </summary>
        private static NuGetVersion GetSchemaHash(object schema)
        {
            var serializedSchema = JsonConvert.SerializeObject(schema);
            using (var algorithm = MD5.Create())
            {
                var hexString = BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(serializedSchema))).Replace("-", string.Empty);
                var version = NuGetVersion.Parse(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);
                return new NuGetVersion(version.Version, version.Release, hexString);
            }
        }

        private static bool IsHashChanged(NuGetVersion first, NuGetVersion second)
        {
            // Lowercase remote hex compares equal to the uppercase local digest.
            return !string.Equals(first?.Metadata, second?.Metadata, StringComparison.OrdinalIgnoreCase);
        }
    }
}
