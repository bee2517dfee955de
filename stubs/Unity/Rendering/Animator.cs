// Stand-in for Unity's Animator, Avatar, HumanBodyBones, the legacy Animation and UnityEngine.Animations: the Animator
// keeps its parameters by name hash and finds bones by name; nothing is animated.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head }

    /// <summary>A model's avatar; the host makes one as the model import would, human or generic.</summary>
    public sealed class Avatar : Object
    {
        public Avatar(bool isHuman) { this.isHuman = isHuman; }
        public bool isHuman { get; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>The CRC-32 of the name's UTF-8 bytes, a stable id.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
            }
            return (int)~crc;
        }

        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out object v) && v is bool b && b;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out object v) && v is int i ? i : 0;
        // A trigger stays set (GetBool reads true) until reset; no transition consumes it.
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => parameters[id] = false;

        /// <summary>For a human avatar, the transform under this one named after the bone (e.g. "Head"), else null.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => isHuman ? FindBone(transform, bone.ToString()) : null;

        static Transform FindBone(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindBone(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class Animation : Behaviour
    {
    }
}

namespace UnityEngine.Animations
{
    [System.Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}
