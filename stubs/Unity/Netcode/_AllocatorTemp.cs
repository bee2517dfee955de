// Temporary stand-in for Unity.Collections.Allocator until the Unity.Collections stand-in is merged; delete at the merge.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
