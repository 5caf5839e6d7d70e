using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement
{
   /// <summary>
   /// One plugin's configuration in one format.
   /// </summary>
   public interface IPluginConfigurationProvider
   {
      object GetSchema();

      /// <summary>
      /// The current configuration, a JObject.
      /// </summary>
      object GetConfiguration();

      /// <summary>
      /// A hash of the current configuration; it changes when a value is edited.
      /// </summary>
      string GetFingerprint();

      /// <summary>
      /// True when the configuration changed.
      /// </summary>
      bool Apply(JObject config);
   }
}
