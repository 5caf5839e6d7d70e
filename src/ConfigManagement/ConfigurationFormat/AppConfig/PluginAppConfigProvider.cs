/*
 * Reads and writes a plugin's XML config file through its appSettings add elements, touching only
 * keys that the JSON schema defines. GetConfiguration turns those keys into a JSON object of
 * strings, GetFingerprint hashes that object, and Apply writes incoming values back. Every call
 * loads the file afresh, so hand edits are seen at once.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
   /// <summary>
   /// The appSettings of one plugin's configuration file, limited to the keys of the schema.
   /// </summary>
   public sealed class PluginAppConfigProvider : IPluginConfigurationProvider
   {
      private readonly string configPath;
      private readonly JsonSchema schema;

      public PluginAppConfigProvider(string configPath, JsonSchema schema)
      {
         this.configPath = configPath;
         this.schema = schema;
      }

      public object GetSchema() => schema;

      public object GetConfiguration()
      {
         var document = XDocument.Load(configPath);
         // Every schema key becomes a property, null where no add element exists; with the tests'
         // Settings this gives {"Greeting":"Hello","Limit":"5"}.
         return new JObject(schema.Properties.Keys.Select(key => new JProperty(key, (string)FindSetting(document, key)?.Attribute("value"))));
      }

      /// <summary>
      /// The result is 32 uppercase hex digits of MD5 over the compact JSON, so any change in a
      /// schema key's value changes it.
      /// </summary>
      public string GetFingerprint()
         => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(((JObject)GetConfiguration()).ToString(Formatting.None))));

      public bool Apply(JObject config)
      {
         var document = XDocument.Load(configPath, LoadOptions.PreserveWhitespace);
         var changed = false;
         // Keys found only in config or only in the schema are skipped, and a missing add element
         // is never created.
         foreach (var key in schema.Properties.Keys.Where(config.ContainsKey))
         {
            var setting = FindSetting(document, key);
            var value = (string)config[key];
            if (setting != null && (string)setting.Attribute("value") != value)
            {
               setting.SetAttributeValue("value", value);
               changed = true;
            }
         }

         if (changed)
         {
            document.Save(configPath, SaveOptions.DisableFormatting);
         }

         return changed;
      }

      private static XElement FindSetting(XDocument document, string key)
         => document.Root?.Element("appSettings")?.Elements("add").FirstOrDefault(element => (string)element.Attribute("key") == key);

      /// <summary>
      /// A schema property of an appSettings key.
      /// </summary>
      public class PluginConfigJsonSchemaProperty : JsonSchemaProperty
      {
      }
   }
}
