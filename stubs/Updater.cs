// Stand-in for the front host's plugin management: the installed plugins, read from plugins.json
// in the host's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Updater
{
    public static class PluginManagementService
    {
        public static IEnumerable<PluginDeploymentInfo> GetPlugins()
        {
            var path = Path.Combine(PluginContext.DataFolder ?? string.Empty, "plugins.json");
            // This stub lists plugins only from plugins.json in the data folder. With no data
            // folder or no such file, the list is empty.
            return PluginContext.DataFolder != null && File.Exists(path)
                       ? File.ReadAllText(path).FromJson<List<PluginDeploymentInfo>>()
                       : new List<PluginDeploymentInfo>();
        }
    }

    public sealed class PluginDeploymentInfo
    {
        /// <summary>
        /// assemblyPath is the plugin's main assembly, relative to the data folder or absolute.
        /// </summary>
        public PluginDeploymentInfo(int moduleId, string displayName, string version, bool isDevelopment, string assemblyPath)
        {
            ModuleId = moduleId;
            DisplayName = displayName;
            FullPluginVersion.TryParse(version, out var pluginVersion);
            Version = pluginVersion;
            IsDevelopment = isDevelopment;
            AssemblyPath = Path.GetFullPath(assemblyPath, PluginContext.DataFolder);
        }

        public int ModuleId { get; }

        public string DisplayName { get; }

        public FullPluginVersion Version { get; }

        public bool IsDevelopment { get; }

        public string AssemblyPath { get; }

        public Guid GetMVID()
        {
            using var reader = new PEReader(File.OpenRead(AssemblyPath));
            var metadata = reader.GetMetadataReader();
            return metadata.GetGuid(metadata.GetModuleDefinition().Mvid);
        }
    }

    public sealed record FullPluginVersion(Version Value)
    {
        public static bool TryParse(string text, out FullPluginVersion version)
        {
            version = System.Version.TryParse(text, out var value) ? new FullPluginVersion(value) : null;
            return version != null;
        }

        public static bool operator >(FullPluginVersion left, FullPluginVersion right) => left?.Value > right?.Value;

        public static bool operator <(FullPluginVersion left, FullPluginVersion right) => left?.Value < right?.Value;

        public override string ToString() => Value.ToString();
    }
}
