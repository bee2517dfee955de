using System;
using FenmeVio.Shared.Signalling;
using FenmeVio.UltraGameCore.Inventory;
using FenmeVio.UltraGameCore.Inventory.Items.Weapons;
using UnityEngine;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// Keeps the IK targets of a character's limbs, those of an ability (a seat) and those of the
    /// held item, and blends each limb's weight up while it has a target and down when it has
    /// none. It also passes on the events of the character's animations.
    /// </summary>
    public class IKController : MonoBehaviour
    {
        [Tooltip("How fast a limb's weight moves onto or off its target, per second.")]
        [SerializeField] protected float m_BlendSpeed = 5f;

        /// <summary>
        /// Raised with the name of each event of the character's animations.
        /// </summary>
        public event Action<string> OnAnimatorEvent;

        private readonly Transform[] m_AbilityTargets = new Transform[(int)IKGoal.Last];
        private readonly Transform[] m_ItemTargets = new Transform[(int)IKGoal.Last];
        private readonly float[] m_Weights = new float[(int)IKGoal.Last];
        private GameObject m_Character;

        public float RightHandPositionWeight => m_Weights[(int)IKGoal.RightHand];

        public void SetAbilityIKTarget(IKGoal goal, Transform target)
        {
            m_AbilityTargets[(int)goal] = target;
        }

        /// <summary>
        /// Sets the held item's hand and elbow targets; nulls release them (no item, or a reload).
        /// </summary>
        public void SetItemIKTargets(CharacterWeapon item, Transform itemTransform, Transform leftHand, Transform leftElbow, Transform rightHand, Transform rightElbow)
        {
            m_ItemTargets[(int)IKGoal.LeftHand] = leftHand;
            m_ItemTargets[(int)IKGoal.LeftElbow] = leftElbow;
            m_ItemTargets[(int)IKGoal.RightHand] = rightHand;
            m_ItemTargets[(int)IKGoal.RightElbow] = rightElbow;
        }

        // The held item's targets follow the weapon that the character's inventory equips.
        private void Awake()
        {
            CharacterInventory inventory = GetComponentInParent<CharacterInventory>();
            if (inventory == null) return;
            m_Character = inventory.gameObject;
            SignalDispatcher.RegisterSignal<CharacterWeapon, Transform, Transform, Transform, Transform, Transform>(m_Character, "WeaponEquipped", SetItemIKTargets);
        }

        private void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<CharacterWeapon, Transform, Transform, Transform, Transform, Transform>(m_Character, "WeaponEquipped", SetItemIKTargets);
        }

        /// <summary>
        /// Animation events call this by name with the event's name.
        /// </summary>
        public void OnAnimationEvent(string eventName)
        {
            OnAnimatorEvent?.Invoke(eventName);
        }

        private void Update()
        {
            float step = m_BlendSpeed * Time.deltaTime;
            for (int i = 0; i < m_Weights.Length; i++)
            {
                bool hasTarget = m_AbilityTargets[i] != null || m_ItemTargets[i] != null;
                m_Weights[i] = Mathf.Clamp01(m_Weights[i] + (hasTarget ? step : -step));
            }
        }
    }
}
