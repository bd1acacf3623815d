// Stand-in for Unity's scenes and scripting runtime (UnityEngine.SceneManagement, UnityEngine.Scripting). Plain; not Unity's code.
namespace UnityEngine.SceneManagement
{
    /// <summary>The scene an object lives in; the default (handle 0) is no scene, as for prefabs.</summary>
    public struct Scene
    {
        readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public bool IsValid() => _handle != 0;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public static bool isIncremental => false;
    }
}
