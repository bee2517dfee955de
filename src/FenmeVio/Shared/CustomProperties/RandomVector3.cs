using System;
using UnityEngine;

namespace FenmeVio.Shared.CustomProperties
{
    /// <summary>
    /// An inspector range of vectors: each component of a value is picked between the minimum and
    /// maximum of that component.
    /// </summary>
    [Serializable]
    public struct RandomVector3
    {
        [SerializeField] private Vector3 m_Min;
        [SerializeField] private Vector3 m_Max;

        public RandomVector3(Vector3 min, Vector3 max)
        {
            m_Min = min;
            m_Max = max;
        }

        public Vector3 GetRandomValue()
            => new Vector3(UnityEngine.Random.Range(m_Min.x, m_Max.x), UnityEngine.Random.Range(m_Min.y, m_Max.y), UnityEngine.Random.Range(m_Min.z, m_Max.z));
    }
}
