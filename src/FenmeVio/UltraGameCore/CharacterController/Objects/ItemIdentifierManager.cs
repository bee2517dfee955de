/*
 * Static lookups from integer item IDs to GameObjects. One global ID table is filled through
 * AddItemByID and RemoveItemByID. A separate per-root cache of ItemIdentifier components is
 * searched by GetItemInRootByID.
 */
using System.Collections.Generic;

using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Objects {
    public static class ItemIdentifierManager
    {
        private static Dictionary<int, GameObject> m_Items = new();
        private static Dictionary<Transform, ItemIdentifier[]> m_RootItemIdentifiers = new();

        public static GameObject GetItemByID(int id)
        {
            if (m_Items.ContainsKey(id))
            {
                return m_Items[id];
            }

            // Returns null when the ID was never added or has since been removed.
            return default;
        }

        public static GameObject GetItemInRootByID(Transform root, int id)
        {
            ItemIdentifier[] itemIdentifiers;
            // Child components are gathered once per root and cached. Identifiers added under that
            // root later are not found, and the cached entry is never cleared.
            if (!m_RootItemIdentifiers.ContainsKey(root))
            {
                itemIdentifiers = root.GetComponentsInChildren<ItemIdentifier>();
                m_RootItemIdentifiers.Add(root, itemIdentifiers);
            }
            else
            {
                itemIdentifiers = m_RootItemIdentifiers[root];
            }

            for (int i = 0; i < itemIdentifiers.Length; i++)
            {
                if (itemIdentifiers[i].ItemID == id)
                {
                    return itemIdentifiers[i].gameObject;
                }
            }

            return default;
        }

        /// <summary>
        /// If the ID is already taken, the first GameObject stays and the new one is ignored.
        /// </summary>
        public static void AddItemByID(int id, GameObject item)
        {
            if (m_Items.ContainsKey(id))
            {
                return;
            }

            m_Items.Add(id, item);
        }

        public static void RemoveItemByID(int id)
        {
            if (m_Items.ContainsKey(id))
            {
                m_Items.Remove(id);
            }
        }
    }

}
