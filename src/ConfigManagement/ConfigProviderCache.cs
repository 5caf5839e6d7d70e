/*
 * Resolves a configuration provider for each plugin module and caches it at two levels: an
 * in-memory map keyed by module id and one JSON file per module under the data root.
 * TryGetProvider first reuses the in-memory provider when its id matches the plugin's MVID.
 * Failing that, it tries the file, whose stored factory name and serialized factory data are
 * turned back into a factory. As a last resort it asks each registered factory type directly and
 * saves the first one that works to disk. Each module has its own lock, taken by every public
 * method, and the fingerprint saved with a provider is the baseline that HasManualConfigChanges
 * compares against and ResetFingerprint moves forward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NJsonSchema;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig;
using Brarovo.Front.ConfigManagement.Json;

namespace Brarovo.Front.ConfigManagement
{
   internal sealed class ConfigProviderCache
   {
      /// <summary>
      /// Maps the factory name stored in a cache file back to the type to rebuild; CreateProvider
      /// also tries these types in enumeration order when nothing usable is cached.
      /// </summary>
      private static readonly IDictionary<string, Type> FactoryTypeRegistry = new Dictionary<string, Type>
      {
         ["appConfig"] = typeof(AppConfigConfigurationProviderFactory)
      };

      private readonly string dataRoot;
      /// <summary>
      /// One lock object per module id, created on first use and never removed, so calls for the
      /// same module run one at a time while different modules proceed in parallel.
      /// </summary>
      private readonly ConcurrentDictionary<int, object> locks = new ConcurrentDictionary<int, object>();

      private readonly ConcurrentDictionary<int, InternalCacheEntry> internalCache =
         new ConcurrentDictionary<int, InternalCacheEntry>();

      public ConfigProviderCache(string cacheRootPath)
      {
         dataRoot = cacheRootPath ?? throw new ArgumentNullException(nameof(cacheRootPath));
         if (!Directory.Exists(dataRoot))
         {
            Directory.CreateDirectory(dataRoot);
         }
      }

      public bool TryGetProvider(PluginDeploymentInfo info, out IPluginConfigurationProvider provider)
      {
         provider = null;
         if (info == null)
         {
            return false;
         }

         var stopwatch = Stopwatch.StartNew();
         try
         {
            lock (GetLockObject(info))
            {
               // The MVID acts as the cache version: a provider built for a different MVID is
               // discarded and rebuilt from disk or from the factories.
               var cacheId = info.GetMVID();
               (Guid id, IPluginConfigurationProvider cachedProvider, string _) =
                   internalCache.TryGetValue(info.ModuleId, out InternalCacheEntry entry) ? entry : InternalCacheEntry.Empty;

               provider = cachedProvider;
               // InternalCacheEntry.Empty has a null provider, so a module with no entry or an
               // earlier failed attempt always falls through to a fresh load.
               if (provider != null && id == cacheId)
               {
                  return true;
               }

               // Disk first, then a live probe of the factories; each returns null when it cannot
               // produce an entry.
               entry = LoadProviderFromCache(cacheId, info)
                       ?? CreateProvider(cacheId, info);

               provider = entry?.Provider;
               // Storing Empty on failure caches no provider, so the next call retries the whole
               // load.
               internalCache[info.ModuleId] = entry ?? InternalCacheEntry.Empty;
            }
         }
         catch (Exception e)
         {
            // Any failure, such as a factory name missing from the registry or a file that cannot
            // be read or parsed, is logged here and reported as a false result instead of being
            // thrown.
            Trace.TraceError($"Configuration provider resolution failed with error: {e}");
         }
         finally
         {
            stopwatch.Stop();
            string message = $"Time taken to resolve - {stopwatch.ElapsedMilliseconds} ms";
            if (provider == null)
            {
               Trace.TraceWarning($"Plugin '{info.DisplayName}' can not be configured. {message}");
            }
            else
            {
               Trace.TraceInformation($"Configuration provider for plugin '{info.DisplayName}' is found. {message}");
            }
         }

         return provider != null;
      }

      /// <summary>
      /// Returns true when the provider's current fingerprint differs from the given one or, if
      /// none is given, from the fingerprint recorded with the cached entry, and false when no
      /// provider resolves. Monitor locks are reentrant, so the nested lock inside TryGetProvider
      /// does not deadlock.
      /// </summary>
      public bool HasManualConfigChanges(PluginDeploymentInfo plugin, string fingerprint = null)
      {
         lock (GetLockObject(plugin))
         {
            if (TryGetProvider(plugin, out IPluginConfigurationProvider provider) &&
                internalCache.TryGetValue(plugin.ModuleId, out InternalCacheEntry entry))
            {
               fingerprint = fingerprint ?? entry.Fingerprint;
               return fingerprint != provider.GetFingerprint();
            }

            return false;
         }
      }

      /// <summary>
      /// Rewrites the cache file with the provider's current fingerprint, keeping id, factory and
      /// data, and updates the in-memory entry to match, so HasManualConfigChanges reports false
      /// until the provider's fingerprint changes again.
      /// </summary>
      public void ResetFingerprint(PluginDeploymentInfo info)
      {
         lock (GetLockObject(info))
         {
            if (TryGetProvider(info, out IPluginConfigurationProvider newProvider) && newProvider != null)
            {
               CacheEntry fileEntry = LoadOfflineCacheEntry(info);
               CacheEntry newFileEntry = new CacheEntry(
                  fileEntry.Id,
                  fileEntry.Factory,
                  newProvider.GetFingerprint(),
                  fileEntry.Data);
               SaveOfflineCacheEntry(newFileEntry, info);

               internalCache[info.ModuleId] = new InternalCacheEntry(
                  fileEntry.Id,
                  newProvider,
                  newFileEntry.Fingerprint
               );
            }
         }
      }

      /// <summary>
      /// Transient cache containing plugin data.
      /// </summary>
      private sealed record InternalCacheEntry(
         Guid Id,
         IPluginConfigurationProvider Provider,
         string Fingerprint)
      {
         /// <summary>
         /// All fields default: a Guid.Empty id and a null provider and fingerprint.
         /// </summary>
         public static readonly InternalCacheEntry Empty = new InternalCacheEntry(default, default, default);
      }

      /// <summary>
      /// Persisted cache entry for cross-session usage.
      /// </summary>
      private sealed record CacheEntry(
         Guid Id,
         string Factory,
         string Fingerprint,
         JToken Data)
      {
         #region Assert properties - never return null

         /// <summary>
         /// These initializers replace the positional properties, so constructing an entry with a
         /// null factory name or data, including through deserialization, throws.
         /// </summary>
         public string Factory { get; } = Factory ?? throw new ArgumentNullException(nameof(Factory));

         public JToken Data { get; } = Data ?? throw new ArgumentNullException(nameof(Data));

         #endregion
      }

      private CacheEntry LoadOfflineCacheEntry(PluginDeploymentInfo info)
      {
         string fileName = GetCachedEntryFileName(info);
         if (File.Exists(fileName))
         {
            string json = File.ReadAllText(fileName);
            return JsonConvert.DeserializeObject<CacheEntry>(json);
         }

         return null;
      }

      private void SaveOfflineCacheEntry(CacheEntry entry, PluginDeploymentInfo info)
      {
         string fileName = GetCachedEntryFileName(info);
         File.WriteAllText(fileName, JsonConvert.SerializeObject(entry, Formatting.Indented));
      }

      /// <summary>
      /// Returns null when there is no file or it was written for another MVID, letting
      /// CreateProvider take over; otherwise the factory is rebuilt from the stored data and the
      /// stored fingerprint is kept as the baseline.
      /// </summary>
      private InternalCacheEntry LoadProviderFromCache(Guid cacheId, PluginDeploymentInfo info)
      {
         CacheEntry entry = LoadOfflineCacheEntry(info);
         if (entry != null)
         {
            Trace.TraceInformation($"Loading configuration schema for '{info.DisplayName}' from cache...");
            if (entry.Id == cacheId && entry.Factory != null)
            {
               Type factoryType = FactoryTypeRegistry[entry.Factory];
               // The resolver makes every JsonSchemaProperty in the factory data deserialize as a
               // PluginAppConfigProvider.PluginConfigJsonSchemaProperty instead of the base type.
               var serializer = JsonSerializer.Create(new JsonSerializerSettings
               {
                  ContractResolver = new ConverterOverrideContractResolver
                  {
                     Converters =
                     {
                        new DelegatedCreationConverter<JsonSchemaProperty>(() => new PluginAppConfigProvider.PluginConfigJsonSchemaProperty())
                     }
                  }
               });

               IPluginConfigurationProviderFactory factory = (IPluginConfigurationProviderFactory)entry.Data.ToObject(factoryType, serializer);
               // Even with a null provider the returned entry is non-null, so TryGetProvider does
               // not fall back to CreateProvider on that call.
               IPluginConfigurationProvider newProvider = factory?.CreateProvider(info);
               return new InternalCacheEntry(cacheId, newProvider, entry.Fingerprint);
            }
         }

         return null;
      }

      private InternalCacheEntry CreateProvider(Guid cacheId, PluginDeploymentInfo info)
      {
         Trace.TraceInformation($"Trying to load configuration schema metadata from plugin '{info.DisplayName}' ...");
         // The first factory returning a non-null provider wins; its registry key and the factory
         // itself, serialized with JToken.FromObject, become the file entry that
         // LoadProviderFromCache reads back.
         foreach (KeyValuePair<string, Type> pair in FactoryTypeRegistry)
         {
            IPluginConfigurationProviderFactory factory = (IPluginConfigurationProviderFactory)Activator.CreateInstance(pair.Value);
            IPluginConfigurationProvider provider = factory.CreateProvider(info);
            if (provider != null)
            {
               var entry = new CacheEntry(cacheId, pair.Key, provider.GetFingerprint(), JToken.FromObject(factory));
               SaveOfflineCacheEntry(entry, info);

               return new InternalCacheEntry(cacheId, provider, entry.Fingerprint);
            }
         }

         return null;
      }

      private string GetCachedEntryFileName(PluginDeploymentInfo info)
      {
         // Zero-pads the module id to 12 digits, e.g. module 42 gives cache-000000000042.json in
         // the data root.
         return $@"{dataRoot}{Path.DirectorySeparatorChar}cache-{info.ModuleId:D12}.json";
      }

      private object GetLockObject(PluginDeploymentInfo info)
      {
         return locks.GetOrAdd(info.ModuleId, _ => new object());
      }
   }
}
