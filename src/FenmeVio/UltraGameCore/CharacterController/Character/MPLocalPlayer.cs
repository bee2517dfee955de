using System;

namespace FenmeVio.UltraGameCore.CharacterController.Character
{
    /// <summary>
    /// The player character of this client. Instance is it while it exists; OnLocalPlayerInitialized
    /// is raised as soon as it is set.
    /// </summary>
    public class MPLocalPlayer : MPPlayer
    {
        public static MPLocalPlayer Instance { get; private set; }
        public static event Action OnLocalPlayerInitialized;

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
            OnLocalPlayerInitialized?.Invoke();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
