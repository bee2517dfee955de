using UnityEngine;
using Unity.Netcode;
using FenmeVio.UltraGameCore.CharacterController.Character;

namespace IxroTro
{
    /// <summary>
    /// Base for server-run AI. Subclasses set Type in Awake and implement UpdateEntity, which their
    /// manager calls on each update pass.
    /// </summary>
    public abstract class AIEntity : NetworkBehaviour
    {
        public int EntityID { get; private set; }
        /// <summary>
        /// Static, so every subclass shares one counter. IDs are unique within a process run and
        /// follow Awake order, starting at 0.
        /// </summary>
        private static int nextID = 0;

        public EntityType Type { get; protected set; }

        public string GameObjectName
        {
            get => this.name;
            set => this.name = value;
        }

        public CharacterLocomotionSAPredicted AssociatedPlayer { get; set; }

        public float observationRadius;
        
        protected virtual void Awake()
        {
            // Post-increment: this entity takes the current value, and the next one to wake gets
            // one more.
            EntityID = nextID++;
        }

        /// <summary>
        /// Called when the entity starts observing a player
        /// </summary>
        /// <param name="player">The player instance that's being observed</param>
        public void StartObservingPlayer(CharacterLocomotionSAPredicted player)
        {
            Debug.Log($"Entity {name} started observing player at {player.transform.position}");
        }

        /// <summary>
        /// Called when the entity stops observing a player
        /// </summary>
        public void StopObservingPlayer()
        {
            Debug.Log($"Entity {name} stopped observing player");
        }

        /// <summary>
        /// Called while observing a player with the player's latest position
        /// </summary>
        /// <param name="playerPosition">The observed player's current position</param>
        public void UpdatePlayerObservation(Vector3 playerPosition)
        {
            Debug.Log($"Entity {name} updated observation to player position: {playerPosition}");
        }
        
        /// <summary>
        /// Only the server registers with AIManager, so clients never appear in its lists. IsServer
        /// is read at the moment of enabling.
        /// </summary>
        protected virtual void OnEnable()
        {
            // Register entity with manager when enabled
            if (IsServer)
            {
                // The null-conditional makes enabling before AIManager exists a no-op instead of
                // an exception.
                AIManager.Instance?.RegisterEntity(this);
            }
        }

        protected virtual void OnDisable()
        {
            // Deregister entity from manager when disabled
            if (IsServer)
            {
                AIManager.Instance?.DeregisterEntity(this);
            }
        }

        /// <summary>
        /// Invoked once per manager pass for each registered entity.
        /// </summary>
        public abstract void UpdateEntity();
    }
}
