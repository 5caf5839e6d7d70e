/*
 * States a configuration run reports for each plugin.
 */
namespace Brarovo.Front.ConfigManagement.Common
{
   public enum PluginConfigurationState
   {
      Updated,
      PendingRestart,
      PendingEngineUpdate,
      PendingPluginUpdate,
      Error
   }
}
