using System.IO;
using System.Linq;
using System.Xml.Linq;
using NJsonSchema;
using Brarovo.Front.Api.Updater;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
   /// <summary>
   /// The "appConfig" format: the appSettings of the plugin's application configuration file,
   /// &lt;main assembly&gt;.config beside the assembly.
   /// </summary>
   public sealed class AppConfigConfigurationProviderFactory : IPluginConfigurationProviderFactory
   {
      /// <summary>
      /// Read from the plugin's file on first use and kept, with the factory, in the provider cache.
      /// </summary>
      public JsonSchema Schema { get; set; }

      public IPluginConfigurationProvider CreateProvider(PluginDeploymentInfo info)
      {
         var path = info.AssemblyPath + ".config";
         if (!File.Exists(path))
         {
            return null;
         }

         if (Schema == null)
         {
            var appSettings = XDocument.Load(path).Root?.Element("appSettings");
            if (appSettings == null)
            {
               return null;
            }

            Schema = new JsonSchema { Type = JsonObjectType.Object };
            foreach (var key in appSettings.Elements("add").Select(element => (string)element.Attribute("key")))
            {
               Schema.Properties[key] = new PluginAppConfigProvider.PluginConfigJsonSchemaProperty { Type = JsonObjectType.String };
            }
         }

         return new PluginAppConfigProvider(path, Schema);
      }
   }
}
