// Stand-in for Trainworks Reloaded, the modding library that takes each plug-in's JSON. It reads the files
// through Microsoft.Extensions.Configuration and registers their localization terms with the game.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;

namespace TrainworksReloaded.Core
{
    public static class Railhead
    {
        private static readonly Builder builder = new();

        public static Builder GetBuilder() => builder;

        public class Builder
        {
            /// <summary>
            /// Builds the configuration that the action describes, with paths taken from the folder of the calling
            /// plug-in's DLL, and registers its localization terms in the game's term table.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(string pluginId, Action<IConfigurationBuilder> action)
            {
                IConfigurationBuilder configuration = new ConfigurationBuilder().SetBasePath(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location)!);
                action(configuration);
                foreach (IConfigurationSection term in configuration.Build().GetSection("localization_terms").GetChildren())
                    LocalizationExtensions.Terms[term["key"]!] = term["texts:english"]!;
            }
        }
    }
}

namespace TrainworksReloaded.Core.Extensions
{
    public static class ConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder AddMergedJsonFile(this IConfigurationBuilder builder, params string[] paths)
        {
            foreach (string path in paths) builder.AddJsonFile(path);
            return builder;
        }
    }
}
