// Stand-in for Unity's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, LineRenderer), MeshFilter
// and TextMesh: they keep their state and draw nothing; Renderer.bounds is the world box of the mesh bounds.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] Material[] m_Materials = new Material[0];
        [NonSerialized] bool ownsMaterial;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
                ownsMaterial = false;
            }
        }
        public Material[] sharedMaterials => (Material[])m_Materials.Clone();

        /// <summary>Reading it first makes this renderer its own copy of the shared material, as Unity does.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (!ownsMaterial && shared != null)
                {
                    m_Materials[0] = new Material(shared) { name = shared.name + " (Instance)" };
                    ownsMaterial = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownsMaterial = true; }
        }

        protected virtual Mesh BoundsMesh => null;

        /// <summary>The axis-aligned world box of the 8 corners of the mesh bounds (a unit box without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 lo = local.min, hi = local.max;
                Bounds world = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public enum LineAlignment { View, TransformZ }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself here, whereas Unity first gives this filter
        /// its own copy, so an edit made through it here reaches every user of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public TextAnchor anchor { get; set; }
        public int fontSize { get; set; }
    }
}
