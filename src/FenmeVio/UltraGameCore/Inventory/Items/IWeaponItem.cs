namespace FenmeVio.UltraGameCore.Inventory.Items
{
    /// <summary>
    /// Marks an item that is a weapon.
    /// </summary>
    public interface IWeaponItem
    {
    }
}
