// Stand-in for UnityEngine.Assertions and the inspector attributes the core lacks; a failed assertion is logged, as in a player.

namespace UnityEngine
{
    public sealed class NonReorderableAttribute : PropertyAttribute { }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition) Debug.Assert(false, "Assertion failure. Value was False\nExpected: True" + (message != null ? "\n" + message : ""));
        }
    }
}
