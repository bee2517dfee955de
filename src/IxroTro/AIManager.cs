using System.Collections.Generic;
using FenmeVio.UltraGameCore.CharacterController.Character;
using Unity.Netcode;
using UnityEngine;

namespace IxroTro
{
    /// <summary>
    /// The scene's registry of AI entities, kept in a SpatialGrid that answers the range queries.
    /// On the server, each frame it takes the players from PlayerManager, moves every entity to its
    /// cell, updates the pedestrian and police managers and lets TrafficManager despawn far traffic.
    /// </summary>
    public class AIManager : MonoBehaviour
    {
        public static AIManager Instance { get; private set; }

        public PedestrianManager m_PedestrianManager;
        public PoliceManager m_PoliceManager;
        /// <summary>
        /// The players that traffic spawns around: those PlayerManager lists once it is spawned,
        /// until then the ones set in the inspector.
        /// </summary>
        public List<CharacterLocomotionSAPredicted> debugPlayers = new List<CharacterLocomotionSAPredicted>();

        [SerializeField] private float m_CellSize = 50f;

        private readonly HashSet<AIEntity> m_Entities = new HashSet<AIEntity>();
        private SpatialGrid m_Grid;

        private void Awake()
        {
            Instance = this;
            m_Grid = new SpatialGrid(m_CellSize);
        }

        public void RegisterEntity(AIEntity entity)
        {
            m_Entities.Add(entity);
            m_Grid.UpdateEntityPosition(entity);
        }

        public void DeregisterEntity(AIEntity entity)
        {
            m_Entities.Remove(entity);
            m_Grid.RemoveEntity(entity);
        }

        public List<AIEntity> GetEntitiesInRange(Vector3 position, float radius)
        {
            return m_Grid.GetEntitiesInRange(position, radius);
        }

        public List<AIEntity> GetEntitiesOfType(EntityType type)
        {
            List<AIEntity> result = new List<AIEntity>();
            foreach (AIEntity entity in m_Entities)
            {
                if (entity != null && entity.Type == type)
                {
                    result.Add(entity);
                }
            }
            return result;
        }

        private void Update()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                return;
            }
            if (PlayerManager.Instance != null)
            {
                debugPlayers = PlayerManager.Instance.GetAllPlayers();
            }
            foreach (AIEntity entity in m_Entities)
            {
                m_Grid.UpdateEntityPosition(entity);
            }
            m_PedestrianManager.UpdatePedestrians();
            m_PoliceManager.UpdateCops();
            if (TrafficManager.Instance != null) TrafficManager.Instance.UpdateTraffic();
        }
    }
}
