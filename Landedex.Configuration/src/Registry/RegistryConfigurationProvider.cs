/*
 * Reads every value under one registry subkey, first from the 64-bit view of the local machine
 * hive and then from the current user hive, into a case-insensitive key map. User entries
 * overwrite machine entries with the same normalized key, so the user hive wins.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace Landedex.Configuration.Registry;

[SupportedOSPlatform("windows")]
public class RegistryConfigurationProvider: ConfigurationProvider
{
  private readonly string _registryKey;
  private readonly string? _prefix;
  private readonly bool _optional;

  public RegistryConfigurationProvider(string registryKey, string? prefix, bool optional)
  {
    _registryKey = registryKey ?? throw new ArgumentNullException(nameof(registryKey));
    _prefix = prefix;
    _optional = optional;
  }

  public override void Load()
  {
    // Replaced on each Load, so values deleted from the registry vanish on reload.
    Data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

    var machineRegistry = RegistryKey
      .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
      .OpenSubKey(_registryKey, false);

    if (machineRegistry is not null)
    {
      foreach (var valueName in machineRegistry.GetValueNames())
      {
        // Values are stored as their ToString text; a value that reads as null stays null.
        Data[NormalizeConfigKey(valueName)] = machineRegistry.GetValue(valueName)?.ToString();
      }
    }

    var userRegistry = RegistryKey
      .OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
      .OpenSubKey(_registryKey, false);

    if (userRegistry is not null)
    {
      foreach (var valueName in userRegistry.GetValueNames())
      {
        Data[NormalizeConfigKey(valueName)] = userRegistry.GetValue(valueName)?.ToString();
      }
    }

    // One missing hive is fine; this throws only when both are absent and the source is not
    // optional.
    if (machineRegistry is null && userRegistry is null && !_optional)
    {
      throw new InvalidOperationException($"Registry key '{_registryKey}' was not found in neither Machine hive, nor User.");
    }
  }

  private string NormalizeConfigKey(string key)
  {
    if (_prefix is not null)
    {
      key = _prefix + key;
    }

    // The prefix is joined first, so its dots convert too: prefix "App." with name "Db__Port"
    // gives "App:Db:Port".
    key = key.Replace(".", ":")
             .Replace("__", ":");

    return key;
  }
}
