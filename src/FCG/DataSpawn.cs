/*
 * Component that stores a side value, a way Transform and that way's waypoint container.
 */
using UnityEngine;

namespace FCG
    {
    public class DataSpawn : MonoBehaviour
        {
        public int sideAtual;
        public Transform atualWay;
        public FCGWaypointsContainer atualWayScript;
        }
    }
