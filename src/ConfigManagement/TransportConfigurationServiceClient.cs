/*
 * Links plugin configuration management to the cloud API through front-plugins endpoints. The
 * client sends settings, schema and update-state messages, and receives configuration pushes.
 * Pushes arrive at the nested PluginConfigManagement singleton, whose static event each live
 * client forwards to its own OnUpdateSettings event. The factory checks that the terminal group
 * has a main terminal and completes one warm-up request before creating a client, which subscribes
 * in its constructor and must be disposed to unsubscribe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.iikoTransport.Client;
using Brarovo.Front.ConfigManagement.Common;
using Brarovo.Front.ConfigManagement.Extensions;
using iikoTransport.Utils;

namespace Brarovo.Front.ConfigManagement
{
   public sealed class TransportConfigurationServiceClient : IConfigurationServiceClient, IDisposable
   {
      private readonly CloudApiClient client = new CloudApiClient();
      private readonly CloudContext cloudCtx = new CloudContext();

      public TransportConfigurationServiceClient()
      {
         cloudCtx.Register(new ServiceFactory());
         // The static event keeps a reference to this instance until Dispose unsubscribes it.
         PluginConfigManagement.OnSetConfiguration += SetConfiguration;
      }

      /// <summary>
      /// The calls below are fire-and-forget: an unsuccessful HTTP status or an unavailable service
      /// is swallowed, so callers get no failure signal, while other exceptions still propagate.
      /// </summary>
      public void QuerySettings(int moduleId)
      {
         try
         {
            client.CallWeb(
               "/api/v1/front-plugins/get-settings",
               new GetPluginConfigurationMessage
               {
                  ModuleId = moduleId
               }
            );
         }
         catch (HttpUnsuccessfulStatusCodeException)
         {
            //Plugin not found
            //cloud error
         }
         catch (ExternalOperationFailedException)
         {
            //No service selected
         }
      }

      public void UpdateSchema(int moduleId, string name, string version, object schema, string hash)
      {
         try
         {
            client.CallWeb(
               "/api/v1/front-plugins/update-settings-schema",
               new UpdatePluginSettingsSchemaMessage
               {
                  ModuleId = moduleId,
                  PluginName = name,
                  Version = version,
                  Schema=schema,
                  SchemaHash = hash
               }
            );
         }
         catch (HttpUnsuccessfulStatusCodeException)
         {
            //Plugin not found - config module
         }
         catch (ExternalOperationFailedException)
         {
            //No service selected
         }
      }

      public void UploadSettings(int moduleId, string hash, object settings)
      {
         try
         {
            client.CallWeb(
               "/api/v1/front-plugins/update-settings",
               new UpdatePluginSettingsMessage
               {
                  ModuleId = moduleId,
                  SchemaHash = hash,
                  Config = settings
               }
            );
         }
         catch (HttpUnsuccessfulStatusCodeException)
         {
            //Plugin not found - config module
         }
         catch (ExternalOperationFailedException)
         {
            //No service selected
         }
      }

      public void SettingsUpdateStateChanged(
         int moduleId,
         string stateName,
         UpdateStateContext context = null)
      {
         try
         {
            client.CallWeb(
               "/api/v1/front-plugins/settings-update-state",
               new SettingsUpdateStateMessage
               {
                  ModuleId = moduleId,
                  State = stateName,
                  Details = context,
               }
            );
         }
         catch (HttpUnsuccessfulStatusCodeException)
         {
            //Plugin not found
         }
         catch (ExternalOperationFailedException)
         {
            //No service selected
         }
      }

      /// <summary>
      /// Raised with the pushed message's fields unpacked; with no subscribers a push is dropped.
      /// </summary>
      public event SetPluginConfigurationHandler OnUpdateSettings;

      public void SetConfiguration(PushPluginConfigurationMessage data)
      {
         OnUpdateSettings?.Invoke(data.ModuleId, data.SchemaHash, data.Version, data.ForceRestart, data.Configuration, data.OverwriteToken);
      }

      /// <summary>
      /// Unsubscribing first stops further pushes from being forwarded to this client before its
      /// cloud context is disposed.
      /// </summary>
      public void Dispose()
      {
         PluginConfigManagement.OnSetConfiguration -= SetConfiguration;
         cloudCtx.Dispose();
      }

      private sealed class PluginConfigManagement
      {
         public static readonly PluginConfigManagement Instance = new PluginConfigManagement();

         private PluginConfigManagement()
         {
         }

         /// <summary>
         /// Only relays the message to the static event, reaching every client that has subscribed
         /// and has not yet been disposed.
         /// </summary>
         [CloudOperation]
         public void SetConfiguration(PushPluginConfigurationMessage data)
         {
            OnSetConfiguration?.Invoke(data);
         }

         public static event Action<PushPluginConfigurationMessage> OnSetConfiguration;
      }

      /// <summary>
      /// Has no members; it only carries both ICloudServiceFactory interfaces so it can be
      /// registered with the cloud context.
      /// </summary>
      private sealed class ServiceFactory : Api.CloudApi.Client.ICloudServiceFactory, Api.iikoTransport.Client.ICloudServiceFactory
      {
      }
   }

   public sealed class TransportConfigurationServiceClientFactory : IConfigurationServiceClientFactory
   {
      /// <summary>
      /// Throws NotSupportedException when the host terminal group has no main terminal; otherwise
      /// awaits the warm-up request and returns a new client, which the caller must dispose.
      /// </summary>
      public async Task<IConfigurationServiceClient> CreateClientAsync(CancellationToken token = default)
      {
         // Note: Kind of workaround that needed because Transport did not create
         // proper client until req is done.
         if (PluginContext.Operations.GetHostTerminalsGroup().MainTerminal == null)
         {
            throw new NotSupportedException("There is no main terminal in group. Remote plugin configuration is not supported in this case.");
         }

         await EnsureClientReadyAsync(token);

         return new TransportConfigurationServiceClient();
      }

      // Make HTTP request to Transport to make sure client is written into it's storages.
      private static async Task EnsureClientReadyAsync(CancellationToken token = default)
      {
         // Only the completion of this request matters; its result is discarded.
         var req = new Request(new CallSettings(), "/api/v1/front-plugins/get-settings", new { ModuleId = "startup" }.ToJson());

         // The token passed to Task.Run only keeps the call from starting; WithCancellation lets
         // the caller stop waiting later, while the blocking call itself keeps running.
         await Task.Run(() => CloudApiHelper.CallCloudConnector(req), token).WithCancellation(token).ConfigureAwait(false);
      }
   }
}
