// Stand-in for Unity's GameObject.CreatePrimitive: a GameObject with a MeshFilter, a MeshRenderer and the primitive's collider.
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject
    {
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            // The colliders belong to the physics stand-in; they are added by name when it is built in.
            string collider = type == PrimitiveType.Cube ? "BoxCollider" : type == PrimitiveType.Sphere ? "SphereCollider"
                : type == PrimitiveType.Plane || type == PrimitiveType.Quad ? "MeshCollider" : "CapsuleCollider";
            Type colliderType = typeof(GameObject).Assembly.GetType("UnityEngine." + collider);
            if (colliderType != null)
            {
                Component c = go.AddComponent(colliderType);
                colliderType.GetProperty("sharedMesh")?.SetValue(c, mesh);
            }
            return go;
        }

        // The round primitives are kept as boxes of their size: only their bounds are used.
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            Mesh mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                // The plane and quad keep only their 4 corners, while Unity's plane mesh is a grid
                // of many vertices; the 10 by 10 extent in XZ and the 1 by 1 extent in XY match
                // Unity.
                mesh.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(5, 0, 5), new Vector3(-5, 0, 5) }
                    : new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                return mesh;
            }
            Vector3 h = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.5f, 1f, 0.5f);
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3(i == 1 || i == 2 || i == 5 || i == 6 ? h.x : -h.x, i == 2 || i == 3 || i == 6 || i == 7 ? h.y : -h.y, i >= 4 ? h.z : -h.z);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 1, 2, 6, 1, 6, 5, 0, 4, 7, 0, 7, 3 };
            return mesh;
        }
    }
}
