/*
 * Serializable pairing of an ItemType asset with an integer ID. The virtual SetUniqueID replaces
 * the ID given to the constructor with Utility.UniqueID.
 */
using FenmeVio.Shared.Utilities;
using System;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Inventory
{
    [Serializable]
    public class ItemInstance
    {
        [SerializeField] ItemType m_Type;
        public ItemType Type => m_Type;
        public int ID;

        public ItemInstance(ItemType type, int id)
        {
            ID = id;
            m_Type = type;
        }
        public virtual void SetUniqueID()
        {
            ID = FenmeVio.Shared.Utilities.Utility.UniqueID;
        }
    }
}
