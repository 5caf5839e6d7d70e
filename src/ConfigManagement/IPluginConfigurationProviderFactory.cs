using Brarovo.Front.Api.Updater;

namespace Brarovo.Front.ConfigManagement
{
   public interface IPluginConfigurationProviderFactory
   {
      /// <summary>
      /// Null when the plugin has no configuration of this format.
      /// </summary>
      IPluginConfigurationProvider CreateProvider(PluginDeploymentInfo info);
   }
}
