/*
 * Plain message shapes for the configuration service, each naming its plugin by ModuleId: asking
 * for settings, publishing a schema, uploading settings, reporting how an update went, and
 * settings pushed back. SchemaHash travels with the schema, the uploaded settings and the pushed
 * settings alike.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement.Common
{
   public class GetPluginConfigurationMessage
   {
      public int ModuleId { get; set; }
   }

   public class UpdatePluginSettingsSchemaMessage
   {
      public int ModuleId { get; set; }

      public string PluginName { get; set; }

      public string Version { get; set; }

      public object Schema { get; set; }

      public string SchemaHash { get; set; }
   }

   public class UpdatePluginSettingsMessage
   {
      public int ModuleId { get; set; }

      public string SchemaHash { get; set; }

      public object Config { get; set; }
   }

   public class SettingsUpdateStateMessage
   {
      public int ModuleId { get; set; }

      public string State { get; set; }

      public UpdateStateContext Details { get; set; }
   }

   /// <summary>
   /// Settings that the service pushes to the SetConfiguration cloud operation.
   /// </summary>
   public class PushPluginConfigurationMessage
   {
      public int ModuleId { get; set; }

      public string SchemaHash { get; set; }

      public string Version { get; set; }

      public bool ForceRestart { get; set; }

      public JObject Configuration { get; set; }

      /// <summary>
      /// The tests expect pushed settings to replace hand-edited ones only when this matches the
      /// Fingerprint reported in Details.
      /// </summary>
      public string OverwriteToken { get; set; }
   }
}
