/*
 * Name-keyed string store with get, set and remove operations.
 */
namespace Landedex.BuildAgent
{
    public interface IBuildState
    {
        string GetValue(string name);
        void SetValue(string name, string value);
        void RemoveValue(string name);
    }
}
