using System.Collections.Generic;
using UnityEngine;

namespace IxroTro
{
    /// <summary>
    /// Represents a spatial grid for efficient entity management and proximity queries
    /// </summary>
    public class SpatialGrid
    {
        /// <summary>
        /// Represents a grid cell coordinate
        /// </summary>
        public readonly struct GridKey
        {
            public readonly int X;
            public readonly int Z;

            public GridKey(int x, int z)
            {
                X = x;
                Z = z;
            }

            public override bool Equals(object obj)
            {
                if (obj is GridKey key)
                {
                    return X == key.X && Z == key.Z;
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Hash collisions only cost lookup speed, because Equals makes the final decision
                // on key equality.
                return X.GetHashCode() ^ (Z.GetHashCode() << 2);
            }
        }

        private readonly float cellSize;
        private readonly Dictionary<GridKey, HashSet<AIEntity>> grid;
        private readonly Dictionary<AIEntity, GridKey> entityPositions;

        /// <summary>
        /// Creates a new spatial grid with the specified cell size
        /// </summary>
        /// <param name="cellSize">Size of each grid cell in world units</param>
        public SpatialGrid(float cellSize = 50f)
        {
            this.cellSize = cellSize;
            this.grid = new Dictionary<GridKey, HashSet<AIEntity>>(256);
            this.entityPositions = new Dictionary<AIEntity, GridKey>(256);
        }

        /// <summary>
        /// Gets the grid key for a given world position
        /// </summary>
        private GridKey GetKeyFromPosition(Vector3 position)
        {
            // FloorToInt rounds toward negative infinity, so negative positions get their own
            // cells. With cellSize 50, x = -10 maps to cell -1, not 0. Only x and z are used;
            // height is ignored.
            int x = Mathf.FloorToInt(position.x / cellSize);
            int z = Mathf.FloorToInt(position.z / cellSize);
            return new GridKey(x, z);
        }

        /// <summary>
        /// Updates an entity's position in the grid
        /// </summary>
        public void UpdateEntityPosition(AIEntity entity)
        {
            if (entity == null) return;

            GridKey newKey = GetKeyFromPosition(entity.transform.position);
            
            // Check if entity has moved to a new cell
            if (entityPositions.TryGetValue(entity, out GridKey oldKey))
            {
                // Staying in the same cell returns early, so calling this every frame costs one
                // dictionary lookup.
                if (oldKey.Equals(newKey))
                {
                    return; // No change in grid cell
                }

                // Remove from old cell
                if (grid.TryGetValue(oldKey, out HashSet<AIEntity> oldCell))
                {
                    oldCell.Remove(entity);
                    // Empty cells are removed, so the grid holds only occupied cells and its size
                    // tracks entity spread.
                    if (oldCell.Count == 0)
                    {
                        grid.Remove(oldKey);
                    }
                }
            }

            // Add to new cell
            if (!grid.TryGetValue(newKey, out HashSet<AIEntity> cell))
            {
                cell = new HashSet<AIEntity>();
                grid[newKey] = cell;
            }

            cell.Add(entity);
            // Keeps the reverse map in step with the grid, so RemoveEntity and later moves can
            // find the entity's cell.
            entityPositions[entity] = newKey;
        }

        /// <summary>
        /// Removes an entity from the spatial grid
        /// </summary>
        public void RemoveEntity(AIEntity entity)
        {
            // Entities that were never added, or were already removed, are ignored.
            if (entity == null || !entityPositions.TryGetValue(entity, out GridKey key))
            {
                return;
            }

            if (grid.TryGetValue(key, out HashSet<AIEntity> cell))
            {
                cell.Remove(entity);
                if (cell.Count == 0)
                {
                    grid.Remove(key);
                }
            }

            entityPositions.Remove(entity);
        }

        /// <summary>
        /// Static, so all grids share one pool. It is not synchronised, and at most 100 lists are
        /// kept for reuse.
        /// </summary>
        private static readonly Queue<List<AIEntity>> resultListPool = new Queue<List<AIEntity>>();

        private static List<AIEntity> GetResultList()
        {
            if (resultListPool.Count > 0)
            {
                return resultListPool.Dequeue();
            }
            return new List<AIEntity>(32);
        }

        private static void ReturnResultList(List<AIEntity> list)
        {
            list.Clear();
            // Lists beyond the cap are dropped and left to the garbage collector.
            if (resultListPool.Count < 100)
            {
                resultListPool.Enqueue(list);
            }
        }

        /// <summary>
        /// The caller receives a pooled list. Only GetDensity and IsAreaOvercrowded give their
        /// lists back to the pool.
        /// </summary>
        public List<AIEntity> GetEntitiesInRange(Vector3 position, float radius, EntityType? filterType = null)
        {
            List<AIEntity> results = GetResultList();
            float radiusSquared = radius * radius;

            // Calculate the grid cells that intersect with the query circle
            int minX = Mathf.FloorToInt((position.x - radius) / cellSize);
            int maxX = Mathf.FloorToInt((position.x + radius) / cellSize);
            int minZ = Mathf.FloorToInt((position.z - radius) / cellSize);
            int maxZ = Mathf.FloorToInt((position.z + radius) / cellSize);

            // Check each cell that could contain entities within the radius
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    GridKey key = new GridKey(x, z);
                    if (grid.TryGetValue(key, out HashSet<AIEntity> cell))
                    {
                        foreach (AIEntity entity in cell)
                        {
                            // Unity's null check also skips destroyed entities that were never
                            // removed from their cell.
                            if (entity == null) continue;

                            // Check type filter if provided
                            if (filterType.HasValue && entity.Type != filterType.Value)
                            {
                                continue;
                            }

                            // Check if entity is actually within radius (not just in the same cell)
                            Vector3 toEntity = entity.transform.position - position;
                            // Comparing squared distances avoids a square root. Entities exactly
                            // on the edge are included.
                            if (toEntity.sqrMagnitude <= radiusSquared)
                            {
                                results.Add(entity);
                            }
                        }
                    }
                }
            }

            return results;
        }

        // Get all entities in a specific cell
        public List<AIEntity> GetEntitiesInCell(Vector3 position)
        {
            GridKey key = GetKeyFromPosition(position);
            List<AIEntity> result = GetResultList();

            if (grid.TryGetValue(key, out HashSet<AIEntity> cell))
            {
                foreach (AIEntity entity in cell)
                {
                    if (entity != null)
                    {
                        result.Add(entity);
                    }
                }
            }

            return result;
        }

        // Get neighboring cell keys for a given position
        public List<GridKey> GetNeighboringCells(Vector3 position, int radius = 1)
        {
            // Returns (2·radius+1)² keys, for example 9 when radius is 1, whether or not those
            // cells are occupied.
            GridKey centerKey = GetKeyFromPosition(position);
            List<GridKey> neighbors = new List<GridKey>();

            for (int x = -radius; x <= radius; x++)
            {
                for (int z = -radius; z <= radius; z++)
                {
                    neighbors.Add(new GridKey(centerKey.X + x, centerKey.Z + z));
                }
            }

            return neighbors;
        }

        // Calculate entity density in an area
        public float GetDensity(Vector3 position, float radius)
        {
            List<AIEntity> entities = GetEntitiesInRange(position, radius);
            float area = Mathf.PI * radius * radius;
            // The floor on area stops division by zero when radius is 0. Example: 10 entities
            // within radius 10 gives 10 / 314.16 ≈ 0.032 per square unit.
            float density = entities.Count / Mathf.Max(area, 0.0001f);
            
            ReturnResultList(entities);
            return density;
        }

        // Check if an area is overcrowded
        public bool IsAreaOvercrowded(Vector3 position, float radius, int maxEntities, EntityType? filterType = null)
        {
            List<AIEntity> entities = GetEntitiesInRange(position, radius, filterType);
            // With maxEntities at 0 or below, the result is always true.
            bool overcrowded = entities.Count >= maxEntities;
            
            ReturnResultList(entities);
            return overcrowded;
        }
    }
}
