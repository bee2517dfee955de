using FenmeVio.Shared.Signalling;
using UnityEngine;

namespace FenmeVio.UltraGameCore
{
    /// <summary>
    /// Base of the HUD monitors: it follows the local character (the "CharacterAttached" signal)
    /// so that a monitor can listen to that character's signals, and lets each monitor say when it
    /// may be shown.
    /// </summary>
    public abstract class UIMonitor : MonoBehaviour
    {
        protected GameObject m_GameObject;
        protected GameObject m_Character;

        protected virtual void Awake()
        {
            m_GameObject = gameObject;
            SignalDispatcher.RegisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
        }

        protected virtual void OnDestroy()
        {
            SignalDispatcher.UnregisterSignal<GameObject>("CharacterAttached", OnCharacterAttached);
        }

        protected virtual void OnCharacterAttached(GameObject character)
        {
            m_Character = character;
        }

        protected abstract bool CanShowUI();
    }
}
