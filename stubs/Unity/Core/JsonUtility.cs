// Stand-in for Unity's JsonUtility: hands on to Newtonsoft.Json with Unity's rules (public and [SerializeField]
// fields of [Serializable] types, no properties).
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        sealed class UnityRules : DefaultContractResolver
        {
            /// <summary>
            /// Fields are taken whatever their type, whereas Unity skips fields whose custom class
            /// lacks [Serializable].
            /// </summary>
            protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(Type objectType)
                => objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    .Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// Top-level arrays and dictionaries are handled by Newtonsoft here, though Unity's
        /// JsonUtility does not support them.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            try { return JsonConvert.DeserializeObject(json, type, settings) ?? Activator.CreateInstance(type); }
            catch (JsonException ex) { throw new ArgumentException("JSON parse error: " + ex.Message); }
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
            catch (JsonException ex) { throw new ArgumentException("JSON parse error: " + ex.Message); }
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
    }
}
