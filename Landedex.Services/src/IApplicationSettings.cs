/*
 * Reads configuration either as a typed settings object or as a single setting found by name.
 */
namespace Landedex.Services
{
    public interface IApplicationSettings
    {
        T GetSettings<T>() where T : new();
        string GetSetting(string settingName);
    }
}
