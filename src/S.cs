using Nivalis;

namespace NivalisPhone
{
    // The game's singletons, or null when one doesn't exist (yet).
    internal static class S
    {
        public static T Get<T>() where T : Singleton<T>
        {
            try { return Singleton<T>.InstanceExist() ? Singleton<T>.Instance : default; }
            catch { return default; }
        }
    }
}
