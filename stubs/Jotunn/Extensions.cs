// Small working replacement for Jotunn.Extensions: the extension methods the mod calls (none so far besides the namespace).
namespace Jotunn.Extensions
{
    /// <summary>Jotunn's GameObject helpers.</summary>
    public static class GameObjectExtensions
    {
    }
}
