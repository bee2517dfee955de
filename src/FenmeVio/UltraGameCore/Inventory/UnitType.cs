/*
 * Item type asset with no members of its own; UnitBankType.Unit refers to one.
 */
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{

    [System.Serializable]
    public class UnitType : ItemType
    {
    }
}
