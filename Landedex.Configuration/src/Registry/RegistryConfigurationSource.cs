/*
 * Carries registry source settings into a new provider on every Build.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;

namespace Landedex.Configuration.Registry;

[SupportedOSPlatform("windows")]
public class RegistryConfigurationSource : IConfigurationSource
{
  /// <summary>
  /// A null key makes the provider constructor throw.
  /// </summary>
  public string RegistryKey { get; set; } = default!;
  public string? Prefix { get; set; }
  public bool Optional { get; set; }

  public IConfigurationProvider Build(IConfigurationBuilder builder)
  {
    return new RegistryConfigurationProvider(RegistryKey, Prefix, Optional);
  }
}
