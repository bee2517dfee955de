using UnityEngine;

namespace FenmeVio.UltraGameCore
{
    /// <summary>
    /// What deals damage (a weapon, a projectile, an explosion), so that the damage can be traced
    /// back to its object and owner.
    /// </summary>
    public interface IDamageInflictor
    {
        GameObject GameObject { get; }
    }
}
