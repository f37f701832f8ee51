/*
 * Registers a registry source on a builder and returns that builder for chaining; later sources
 * override earlier ones on matching keys.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;

namespace Landedex.Configuration;

[SupportedOSPlatform("windows")]
public static class RegistryConfigurationExtensions
{
  /// <summary>
  /// Optional defaults to true here, unlike the source's own default.
  /// </summary>
  public static IConfigurationBuilder AddRegistry(
    this IConfigurationBuilder configurationBuilder, string registryKey, string? prefix = null, bool optional = true)
  {
    configurationBuilder.Add(new Registry.RegistryConfigurationSource
    {
      RegistryKey = registryKey,
      Prefix = prefix,
      Optional = optional,
    });

    return configurationBuilder;
  }
}
