using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement.Common
{
   /// <summary>
   /// Settings pushed from the configuration service for one plugin module.
   /// </summary>
   public delegate void SetPluginConfigurationHandler(int moduleId, string hash, string version, bool restart, JObject config, string overwriteToken);

   /// <summary>
   /// The configuration service as ConfigManager talks to it.
   /// </summary>
   public interface IConfigurationServiceClient
   {
      /// <summary>
      /// Asks the service to push the module's settings through OnUpdateSettings.
      /// </summary>
      void QuerySettings(int moduleId);

      void UpdateSchema(int moduleId, string name, string version, object schema, string hash);

      void UploadSettings(int moduleId, string hash, object settings);

      void SettingsUpdateStateChanged(int moduleId, string stateName, UpdateStateContext context = null);

      event SetPluginConfigurationHandler OnUpdateSettings;
   }
}
