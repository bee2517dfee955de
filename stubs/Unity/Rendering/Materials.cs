// Stand-in for Unity's Mesh, Material, Shader, Texture and Texture2D: assets that keep their data and draw nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[][] subMeshes = { new int[0] };

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }

        /// <summary>All submeshes' triangles, copied on each read; setting it makes one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            set { subMeshes = new[] { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount => subMeshes.Length;
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// An unknown name here gives a new shader, kept for later calls; Unity instead returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>A material has the "_Color" and "_MainTex" properties of the common shaders, and any property set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            properties["_Color"] = Color.white;
            properties["_MainTex"] = null;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out object t) ? t as Texture : null; set => properties["_MainTex"] = value; }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object c) && c is Color color ? color : default;
        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; name = ""; }
    }
}
