using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.Shared.Debugging;
using FenmeVio.Shared.Signalling;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using Unity.Netcode;

namespace FenmeVio.UltraGameCore.CharacterController.Objects
{
    /// <summary>
    /// Keeps track of an object's health, is notified when the object's health changes, and knows when to die.
    /// </summary>
    public class MPHealth : NetworkBehaviour, IDamageableObject
    {
        public enum SignalDispatchType {
            None,
            All,
            ServerOnly,
            ClientOnly,
        }
        [Tooltip("Is the object invincible?")]
        [SerializeField]
        protected bool m_Invincible;
        [SerializeField]
        protected float m_MaxHealth = 100.0f; // The max amount of health. 
        [SerializeField]
        protected float m_StartingHealth = 100.0f; // The starting amount of health.
        protected SignalDispatchType m_DamageSignalDispatchType = SignalDispatchType.ClientOnly;
        protected SignalDispatchType m_DieSignalDispatchType = SignalDispatchType.All;
        [Tooltip("The maximum number of colliders that can be detected when determining if a hitbox was damaged.")]
        [SerializeField]
        protected int m_MaxHitboxCollisionCount = 10;
        [Tooltip("The duration (in seconds) that the object is invincible for after respawning.")]
        [SerializeField]
        protected float m_TimeInvincibleAfterSpawn = 0.0f; // Specifies the number of seconds that the character is invincible for after a spawn related method.
        [Tooltip("Objects to spawn when the object dies.")]
        [SerializeField]
        protected GameObject[] m_SpawnedObjectsOnDeath; // The object to instantiate on death.
        [Tooltip("Objects to destroy when the object dies.")]
        [SerializeField]
        protected GameObject[] m_DestroyedObjectsOnDeath; // The object to destroy on death.
        [Tooltip("Deactivate the object on death?")]
        [SerializeField]
        protected bool m_DeactivateOnDeath = false; // Deactive the character on death? 
        [Tooltip("If DeactivateOnDeath is enabled, specify a delay for the object to be deactivated.")]
        [SerializeField]
        protected float m_DeactivateOnDeathDelay = 0.0f; // Number of seconds delay until the object gets deactivated, if at all.
        [Tooltip("The layer that the GameObject should switch to upon death.")]
        [SerializeField]
        protected LayerMask m_DeathLayer;

        // Fall damage
        public bool ApplyFallDamage {
            get => m_ApplyFallDamage;
            set => m_ApplyFallDamage = value;
        }
        public float MinFallDamageHeight {
            get => m_MinFallDamageHeight;
            set => m_MinFallDamageHeight = value;
        }
        public float MinFallDamage {
            get => m_MinFallDamage;
            set => m_MinFallDamage = value;
        }
        public float MaxFallDamage {
            get => m_MaxFallDamage;
            set => m_MaxFallDamage = value;
        }
        public float DeathHeight {
            get => m_DeathHeight;
            set => m_DeathHeight = value;
        }
        [Tooltip("Should fall damage be applied?")]
        [SerializeField]
        protected bool m_ApplyFallDamage = true;
        [Tooltip("The minimum height that the character has to fall in order for any damage to be applied.")]
        [SerializeField]
        protected float m_MinFallDamageHeight = 3;
        [Tooltip("The amount of damage to apply when the player falls by the minimum fall damage height.")]
        [SerializeField]
        protected float m_MinFallDamage = 1;
        [Tooltip("The amount of damage to apply when the player falls just less than the death height.")]
        [SerializeField]
        protected float m_MaxFallDamage = 50;
        [Tooltip("A fall greater than this value is an instant death.")]
        [SerializeField]
        protected float m_DeathHeight = 20;
        public AnimationCurve DamageCurve {
            get => m_DamageCurve;
            set => m_DamageCurve = value;
        }
        [Tooltip("A curve specifying the amount of damage to apply if the character falls between the min and max fall damage values.")]
        [SerializeField] protected AnimationCurve m_DamageCurve = AnimationCurve.Linear(0, 0, 1, 1);

        /// <summary>
        /// Gets or sets the start damaged effect name. This is the name of the effect that should be started when the character takes damage.
        /// </summary>
        /// <value>The start damaged effect name.</value>
        public string StartDamagedName {
            get => m_DamagedEffectName;
            set => m_DamagedEffectName = value;
        }
        /// <summary>
        /// Gets or sets the index of the start damaged effect. This is the index of the effect that should be started when the character takes damage.
        /// </summary>
        /// <value>The start damaged effect index.</value>
        public int DamagedEffectIndex {
            get => m_DamagedEffectIndex;
            set => m_DamagedEffectIndex = value;
        }

        [Tooltip("The index of the effect that should be started when the character takes damage.")]
        [HideInInspector]
        [SerializeField] protected int m_DamagedEffectIndex = -1;

        [Tooltip("The effect that should be started when the character takes damage.")]
        [HideInInspector]
        [SerializeField] protected string m_DamagedEffectName;

        // Events

        #pragma warning disable 67
        public UnityAction OnDeath 
        {
            get => m_OnDeath; 
            set => m_OnDeath = value; 
        }
        /// <summary>
        /// Subscribes to the OnDeath event. This event is called when the player dies.
        /// </summary>
        [field: SerializeField] protected event UnityAction m_OnDeath;
        #pragma warning restore 67

        public float MaxHealth { get => m_MaxHealth; set => m_MaxHealth = value; }

        public int MaxHitboxCollisionCount { 
            get => m_MaxHitboxCollisionCount; 
            set => m_MaxHitboxCollisionCount = value;
        }

        public GameObject[] SpawnedObjectsOnDeath { get => m_SpawnedObjectsOnDeath; set => m_SpawnedObjectsOnDeath = value; }
        public GameObject[] DestroyedObjectsOnDeath { get => m_DestroyedObjectsOnDeath; set => m_DestroyedObjectsOnDeath = value; }
        public bool DeactivateOnDeath { get => m_DeactivateOnDeath; set => m_DeactivateOnDeath = value; }
        public float DeactivateOnDeathDelay { get => m_DeactivateOnDeathDelay; set => m_DeactivateOnDeathDelay = value; }
        public LayerMask DeathLayer { get => m_DeathLayer; set => m_DeathLayer = value; }
        public float CurrentHealth { get => m_CurrentHealth; set => m_CurrentHealth = value; }
        public bool IsAlive { get => m_IsAlive; }
        public bool Invincible {
            get => m_Invincible;
            set => m_Invincible = value;
        }
        public Transform Transform => m_Transform;
        public GameObject GameObject => m_GameObject;
        public static Dictionary<Collider, IDamageableObject> Instances { 
            get {
                if(m_Instances == null) m_Instances = new Dictionary<Collider, IDamageableObject>(100);
                return m_Instances;
            }
        }

        private Transform m_Transform;
        /// <summary>
        /// The gameObject that is attached to this GameObject. Caching the variable is faster than continually accessing the gameObject variable.
        /// </summary>
        protected GameObject m_GameObject;
        /// <summary>
        /// The character's current health.
        /// </summary>
        protected float m_CurrentHealth;
        protected static Dictionary<Collider, IDamageableObject> m_Instances;
        private float m_SpawnTime;       // The last time that the object spawned. This will determine if the character should still be "invincible" after a respawn.
        private int m_AliveLayer;        // The layer that the object was originally on. This is used if the object has been respawned.
        private bool m_IsAlive = true;

        // Colliders
        /// <summary>
        /// The main character collider.
        /// </summary>
        protected Collider m_Collider;

        private bool m_Initialized;

        void Awake() {
            Initialize();

            // Starting health is clamped to max health once, in Awake. A later change to MaxHealth
            // does not clamp it again.
            if(m_StartingHealth > m_MaxHealth) {
                m_StartingHealth = m_MaxHealth;
            }
            m_CurrentHealth = m_StartingHealth;
        }
        public override void OnNetworkSpawn() {
            Initialize();
        }
        private void Initialize() {
            // Both Awake and OnNetworkSpawn call this method. The flag stops a second layer
            // capture and a second registration in the collider map.
            if(m_Initialized) return;

            m_Initialized = true;
            m_Transform = transform;
            m_GameObject = gameObject;
            m_AliveLayer = m_GameObject.layer;

            CacheInstance();
        }
        protected virtual void CacheInstance() {
            // Store a reference to the colliders.
            if(!m_GameObject.TryGetComponent(out m_Collider)) {
                // The collider map is keyed by one collider only: the object's own collider, or
                // else the first one found in its children.
                m_Collider = m_GameObject.GetComponentInChildren<Collider>();
            }

            // Each collider is registered once, and the first MPHealth to claim it keeps it.
            if(m_Collider && !Instances.ContainsKey(m_Collider))
            {
                Instances.Add(m_Collider, this);
            }

            OnScreenDebug.Log($"MPHealth initialized for {m_GameObject.name} with collider {m_Collider?.name}", Color.green);
        }
        public override void OnDestroy() {
            if(m_Collider && Instances.ContainsKey(m_Collider)) Instances.Remove(m_Collider);
            base.OnDestroy();
        }
        void OnEnable() {
            // RegisterSignal
            SignalDispatcher.RegisterSignal<Vector3>(m_GameObject, "Respawn", OnRespawn);
            SignalDispatcher.RegisterSignal<float>(m_GameObject, "FallImpact", OnFallImpact);
        }
        void OnDisable() {
            // UnregisterSignal
            SignalDispatcher.UnregisterSignal<Vector3>(m_GameObject, "Respawn", OnRespawn);
            SignalDispatcher.UnregisterSignal<float>(m_GameObject, "FallImpact", OnFallImpact);
        }

        public void Damage(IDamageableObject.DamageInfo info) {
            DamageInternal(info);
        }
        private void DamageInternal(IDamageableObject.DamageInfo info) {
            if(m_Invincible) return; // The object can't be damaged if it is invincible.
            if(!m_IsAlive) return; // The object can't be damaged if it is already dead.
            // Damage inside the post-spawn window is ignored. With m_TimeInvincibleAfterSpawn at 0
            // the window is empty, so damage is never blocked this way.
            if(m_SpawnTime + m_TimeInvincibleAfterSpawn > Time.time) return; // If the object has spawned and still has invincibility the object cannot be damaged.
            // Every check above runs before the server check, so a client call can return on
            // invincibility or death without ever reaching it. Only the server goes on to change
            // health.
            if(!IsServer) return;

            var amount = info.Amount;
            ulong attackerClientID = info.AttackerClientID;
            ulong attackerNetworkObjectID = ulong.MaxValue;
            var attacker = info.Attacker;
            Debug.Log($"Damage: {amount}, AttackerClientID: {attackerClientID}");

            // ulong.MaxValue marks an attack with no player behind it, so only a real client ID is
            // looked up. If that ID has no player object, the damage is dropped completely.
            if(attacker == null && attackerClientID < ulong.MaxValue) {
                var networkObject = NetworkManager.SpawnManager.GetPlayerNetworkObject(attackerClientID);
                if(networkObject == null) {
                    Debug.LogError($"Attacker could not be found, attackerClientID: {attackerClientID}");
                    return;
                }
                attackerNetworkObjectID = networkObject.NetworkObjectId;
                attacker = networkObject.gameObject;
                info.Attacker = attacker;
            } else if(attacker != null && attacker.TryGetComponent(out NetworkObject attackerNetworkObject)) {
                attackerNetworkObjectID = attackerNetworkObject.NetworkObjectId;
            }

            if(CanDispatchDamageSignal(true))
                SignalDispatcher.DispatchSignal(m_GameObject, "Damage", info);
                
            // On a host, m_CurrentHealth stays at the old value until ApplyClientHealthInternal
            // runs. That method needs the old value to work out the change amount and whether
            // health went up or down.
            float newHealth = m_CurrentHealth - amount;
            // A dedicated server stores the new health here, because no RPC with SendTo.NotServer
            // comes back to it.
            if(!IsHost) m_CurrentHealth = newHealth;

            SignalDispatcher.DispatchSignal("Damage", m_Transform, info);

            // A host is both server and client, so it applies the change locally through the
            // client path, and sends it to the other clients. That path sends the local Heal or
            // Damage signal and runs Die at zero.
            if(IsHost) {
                ApplyClientHealthInternal(newHealth, attackerNetworkObjectID);
                UpdateHealthClientRpc(newHealth, attackerNetworkObjectID);
            } else {
                // The health sent here is the raw value and may be negative. Each client clamps it
                // to zero and runs its own death handling.
                UpdateHealthClientRpc(m_CurrentHealth, attackerNetworkObjectID);

                if(m_CurrentHealth <= 0) {
                    m_CurrentHealth = 0;
                    Die(attacker);
                }
            }
        }
        private void OnRespawn(Vector3 spawnPosition) {
            // A respawn signal sent to a living object is ignored, so its position and health are
            // left unchanged.
            if(m_IsAlive) return; // This shouldn't happen but just in case..

            // The health should now be alive.
            m_IsAlive = true;

            // Set the object back to its unaffected layer.
            if(m_DeathLayer.value != 0) {
                m_GameObject.layer = m_AliveLayer;
            }

            // Keep track of the time that the character is spawned so no damage will be applied directly after respawning.
            m_SpawnTime = Time.time;

            m_Transform.position = spawnPosition;

            // Only the server resets health and broadcasts it. Clients wait for the RPC. Because
            // the RPC goes only to non-servers, a host keeps its own m_CurrentHealth through the
            // direct assignment.
            ResetHealth();
        }
        private bool CanDispatchDamageSignal(bool isServer) {
            return m_DamageSignalDispatchType switch {
                SignalDispatchType.None => false,
                SignalDispatchType.All => true,
                SignalDispatchType.ServerOnly => isServer,
                SignalDispatchType.ClientOnly => !isServer,
                _ => false,
            };
        }
        private bool CanDispatchDieSignal(bool isServer) {
            return m_DieSignalDispatchType switch {
                SignalDispatchType.None => false,
                SignalDispatchType.All => true,
                SignalDispatchType.ServerOnly => isServer,
                SignalDispatchType.ClientOnly => !isServer,
                _ => false,
            };
        }

        public void Damage(float amount, ulong attackerClientID) {
            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, Transform.position, Vector3.zero));
        }
        public void Damage(float amount, GameObject attacker) {
            // 0 is a valid client ID, so an attacker with no NetworkObject is looked up as client
            // 0's player. It is not treated as having no attacker.
            ulong attackerClientID = 0;
            if(attacker != null && attacker.TryGetComponent(out NetworkObject networkObject)) {
                attackerClientID = networkObject.OwnerClientId;
            }

            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, Transform.position, Vector3.zero, attacker));
        }
        public void Damage(float amount, ulong attackerClientID, IDamageInflictor damageInflictor) {
            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, Transform.position, Vector3.zero, null, damageInflictor));
        }
        public void Damage(float amount, GameObject attacker, IDamageInflictor damageInflictor) {
            ulong attackerClientID = ulong.MaxValue;
            if(attacker != null && attacker.TryGetComponent(out NetworkObject networkObject))
            {
                attackerClientID = networkObject.OwnerClientId;
            }

            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, Transform.position, Vector3.zero, attacker, damageInflictor));
        }
        public void Damage(float amount, IDamageInflictor damageInflictor)
        {
            ulong attackerClientID = ulong.MaxValue;
            // When there is no inflictor GameObject or NetworkObject, the ID stays ulong.MaxValue
            // and DamageInternal treats the damage as having no attacker.
            if(damageInflictor != null && damageInflictor.GameObject != null && damageInflictor.GameObject.TryGetComponent(out NetworkObject networkObject))
            {
                // If the networkObject is null, the default value is ulong.MaxValue.
                attackerClientID = networkObject.OwnerClientId;
            }

            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, Transform.position, Vector3.zero, null, damageInflictor));
        }
        public void Damage(float amount) {
            // ulong.MaxValue skips the attacker lookup, so anonymous damage is always accepted.
            DamageInternal(new IDamageableObject.DamageInfo(ulong.MaxValue, amount, Transform.position, Vector3.zero));
        }
        /// <summary>
        /// The Heal method removes damage that has been applied.
        /// </summary>
        /// <param name="amount">The remove damage amount.</param>
        /// <returns>True if the GameObject could be healed.</returns>
        public bool Heal (float amount) {
            if(!m_IsAlive) return false;

            // Not server 
            if(!IsServer) return false;

            // Healing is refused when health is already full. The result is false, and no signal
            // or RPC is sent.
            if(m_CurrentHealth >= m_MaxHealth) {
                OnScreenDebug.Log("Health is already full");
                return false;
            }

            OnScreenDebug.Log($"Heal: {amount}");
            // The heal is capped at max health. For example, with 90 health, 100 max and a heal of
            // 30, health becomes 100. The signal below still reports the full 30.
            float newHealth = m_CurrentHealth + amount;
            if(newHealth > m_MaxHealth) {
                newHealth = m_MaxHealth;
            }

            if (!IsHost)
            {
                m_CurrentHealth = newHealth;
            }

            // The server will call the damaged method if the local character can receive damage on the server. This will allow for health indicators to display correctly on the server.
            if(CanDispatchDamageSignal(true)) {
                var damageInfo = new IDamageableObject.DamageInfo(ulong.MaxValue, amount, m_Transform.position, Vector3.zero);
                SignalDispatcher.DispatchSignal(m_GameObject, "Heal", damageInfo);
            }

            if(IsHost) {
                // ulong.MaxValue as the attacker ID makes the client path skip the network object
                // lookup.
                ApplyClientHealthInternal(newHealth, ulong.MaxValue);
                UpdateHealthClientRpc(newHealth);
            } else {
                UpdateHealthClientRpc(m_CurrentHealth);
            }
            return true;
        }
        public void Damage(float amount, Vector3 position, Vector3 direction, float forceMagnitude, GameObject attacker) {
            // When the attacker has no MPPlayer, the cast of -1 to ulong gives ulong.MaxValue.
            // That is the same "no attacker client" marker used elsewhere.
            ulong attackerClientID = (ulong)(attacker != null && attacker.TryGetComponent(out MPPlayer player)
            ? (long)player.ID
            : -1);

            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, position, direction.normalized * forceMagnitude, attacker));
        }
        public void Damage(float amount, Vector3 position, Vector3 direction, float forceMagnitude, ulong attackerClientID) {
            DamageInternal(new IDamageableObject.DamageInfo(attackerClientID, amount, position, direction.normalized * forceMagnitude, null));
        }

        [Rpc(SendTo.NotServer)]
        private void UpdateHealthClientRpc(float newHealth, ulong attackerNetworkObjectID)
        {
            // The RPC is ignored once networking has stopped, for example while the session is
            // shutting down.
            if(NetworkManager?.IsListening == false) return;

            Debug.Log($"Client received updated health: {m_CurrentHealth} and was attacked by: {attackerNetworkObjectID}");
            ApplyClientHealthInternal(newHealth, attackerNetworkObjectID);
        }
        private void ApplyClientHealthInternal(float newHealth, ulong attackerNetworkObjectID) {
            GameObject attacker = null;
            // If the attacker's network object has despawned on this peer, the whole update is
            // dropped, health included.
            if(attackerNetworkObjectID < ulong.MaxValue) {
                var networkObject = GetNetworkObject(attackerNetworkObjectID);
                if(networkObject == null) {
                    Debug.LogError($"Attacker could not be found, attackerNetworkObjectID: {attackerNetworkObjectID}");
                    return;
                }
                attacker = networkObject.gameObject;
            }
            
            // This is worked out before m_CurrentHealth is overwritten. For example, going from 80
            // to 55 gives a change of 25 and a "Damage" signal.
            bool healthIncreased = newHealth > m_CurrentHealth;
            float changeAmount = Mathf.Abs(m_CurrentHealth - newHealth);

            // Update the health
            if(CanDispatchDamageSignal(false)) {
                var damageInfo = new IDamageableObject.DamageInfo(attackerNetworkObjectID, changeAmount, m_Transform.position, Vector3.zero, attacker);
                SignalDispatcher.DispatchSignal(m_GameObject, healthIncreased ? "Heal" : "Damage", damageInfo);
            }

            m_CurrentHealth = newHealth;

            Debug.Log($"Client health updated: {m_CurrentHealth}");

            // Health is clamped to zero here, and Die only acts on the first call because
            // DieInternal checks m_IsAlive.
            if(m_CurrentHealth <= 0) {
                m_CurrentHealth = 0;
                Die(attacker);
            }
        }

        [Rpc(SendTo.NotServer)]
        private void UpdateHealthClientRpc(float newHealth) {
            if(NetworkManager?.IsListening == false) return;

            // Update the health
            bool healthIncreased = newHealth > m_CurrentHealth;
            float changeAmount = Mathf.Abs(m_CurrentHealth - newHealth);

            // Update the health
            if(CanDispatchDamageSignal(false) && m_GameObject) {
                var damageInfo = new IDamageableObject.DamageInfo(ulong.MaxValue, changeAmount, m_Transform.position);
                SignalDispatcher.DispatchSignal(m_GameObject, healthIncreased ? "Heal" : "Damage", damageInfo);
            }

            m_CurrentHealth = newHealth;

            if (m_CurrentHealth <= 0) {
                m_CurrentHealth = 0;
                Die();
            }
            Debug.Log($"Client received updated health: {m_CurrentHealth}");
        }
        private void DieInternal(Vector3 position, Vector3 force, GameObject attacker) {
            // This guard makes death happen only once until OnRespawn sets m_IsAlive back to true.
            // A repeated Die call or RPC would otherwise spawn and destroy objects a second time.
            if(!m_IsAlive) return; // No need to die if the GameObject is already dead.
            m_IsAlive = false;

            OnScreenDebug.Log("Health.DieInternal() called", Color.red);

            // Spawn any objects if they exist.
            if(m_SpawnedObjectsOnDeath != null) {
                for (int i = 0; i < m_SpawnedObjectsOnDeath.Length; i++) {
                    var spawnedObject = GameObject.Instantiate(m_SpawnedObjectsOnDeath[i],
                        m_Transform.position, m_Transform.rotation);
                    var rigidbodies = spawnedObject.GetComponentsInChildren<Rigidbody>();
                    foreach (var rigidbody in rigidbodies) {
                        // The same force is applied to every rigidbody in each spawned object.
                        // Die(), Die(attacker) and the damage paths pass Vector3.zero, so only the
                        // public Die overload can push them.
                        rigidbody.AddForceAtPosition(force, position);
                    }
                }
            }
            // Destroy any objects if they exist.
            if(m_DestroyedObjectsOnDeath != null) {
                for (int i = 0; i < m_DestroyedObjectsOnDeath.Length; i++) {
                    // The destroyed objects are referenced by this array. After the first death
                    // they are gone, so a later death after respawn has nothing left to destroy.
                    GameObject.Destroy(m_DestroyedObjectsOnDeath[i]);
                }
            }

            // Switch the object to a different layer if the layer is valid.
            if(m_DeathLayer.value != 0) {
                // Keep track of the current layer to switch to upon respawn.
                m_AliveLayer = m_GameObject.layer;

                // The LayerMask holds the death layer as a bit, so the layer is that bit's index.
                m_GameObject.layer = (int)Mathf.Log(m_DeathLayer.value, 2);
            }

            // Optionally deactivate the object after a delay.
            if(m_DeactivateOnDeath) {
                // Invoke looks up the method by name, so renaming Deactivate would quietly stop
                // the deactivation.
                Invoke("Deactivate", m_DeactivateOnDeathDelay);
            }

            OnScreenDebug.Log("Player died.");
            // With the default dispatch type All, OnDeath and "Die" fire on every peer that runs
            // DieInternal, on the server as well as on clients.
            if(CanDispatchDieSignal(IsServer)) {
                OnDeath?.Invoke();
                SignalDispatcher.DispatchSignal(m_GameObject, "Die", attacker);
            }
        }
        private void Deactivate() {
            m_GameObject.SetActive(false);
        }

        private void Die() {
            DieInternal(Vector3.zero, Vector3.zero, null);
        }
        private void Die(GameObject attacker)
        {
            DieInternal(Vector3.zero, Vector3.zero, attacker);
        }
        public void Die(Vector3 position, Vector3 force, GameObject attacker) {
            OnScreenDebug.Log("Health.Die() called", Color.red);
            DieInternal(position, force, attacker);
        }
        /// <summary>
        /// Resets the health component back to the starting health.
        /// </summary>
        public void ResetHealth() {
            // Not server
            if(!IsServer) return;

            m_CurrentHealth = m_StartingHealth;
            UpdateHealthClientRpc(m_CurrentHealth);
        }

        // Fall damage
        private void OnFallImpact(float fallHeight) {
            OnScreenDebug.Log($"OnFallImpact called with fallHeight: {fallHeight}", Color.yellow);
            // Falls shorter than the minimum height do nothing. A fall exactly at the minimum
            // gives a normalized value of 0, which is m_MinFallDamage on a linear curve.
            if(!m_ApplyFallDamage || fallHeight < m_MinFallDamageHeight) {
                return;
            }
    
            float damageAmount = 0;

            // If the fall distance is too high then the character will die immediately.
            if(fallHeight >= m_DeathHeight) {
                // Infinite damage always takes health to zero or below, so the object dies no
                // matter what its max health is.
                damageAmount = float.PositiveInfinity;
            } else {
                // Otherwise we want to apply damage based on a curve based on the height.

                // Calculate the fall as a percentage
                float normalizedFall = (fallHeight - m_MinFallDamageHeight) / (m_DeathHeight - m_MinFallDamageHeight);
                // normalizedFall will be a float between 0 and 1 at this point.

                // Get the multiplier based on the damage curve.
                var inFallAmountMultiplier = m_DamageCurve.Evaluate(normalizedFall);
                
                // Scale the fall damage based on the min and max damage amounts.
                damageAmount = m_MinFallDamage + (inFallAmountMultiplier * (m_MaxFallDamage - m_MinFallDamage));
            }

            // Apply damage to the character.
            Damage(damageAmount, m_Transform.position, Vector3.zero, 0, m_GameObject);
        }

        public static IDamageableObject GetDamageableObjectOfCollider(Collider targetCollider)
        {
            if(targetCollider == null) return null;
            // Colliders that are not in the map, such as extra child colliders, are not damageable
            // through this lookup.
            if(!Instances.ContainsKey(targetCollider)) return null;

            return Instances[targetCollider];
        }
    }
}
