using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Builds a single trigger-bounded chunk object around a whole city prefab, for use at edit time or
/// at run time.
/// </summary>
public class CityChunkCreator : MonoBehaviour
{
    [Header("Settings")]
    // The city prefab containing our mesh
    public GameObject cityPrefab;
    // Toggle for visualizing the chunk bounds
    public bool visualizeChunk = true;

    [Header("Generated Info")]
    // Will be set during generation
    [SerializeField] private Vector3 citySize;
    [SerializeField] private GameObject generatedChunk;

    // Generates a chunk that encapsulates an entire city
    public void CreateCityChunk()
    {
        // Cleanup old chunk if it exists
        if (generatedChunk != null)
        {
            // DestroyImmediate is used outside play mode because Destroy is deferred and not
            // allowed in edit mode.
            if (Application.isPlaying)
                Destroy(generatedChunk);
            else
                DestroyImmediate(generatedChunk);
        }

        // Get the bounds of the city
        Bounds cityBounds = GetCityBounds();
        citySize = cityBounds.size;

        Debug.Log($"City size: {citySize}");

        // Create a chunk that matches the city's bounds
        CreateChunk(cityBounds);
    }

    // Get the complete bounds of the city
    private Bounds GetCityBounds()
    {
        // FInd all renderers in the city prefab
        Renderer[] renderers = cityPrefab.GetComponentsInChildren<Renderer>();

        // With no renderers, an empty zero-size box at the origin is returned, so the chunk
        // collider has zero size.
        if (renderers.Length == 0)
        {
            Debug.LogError("No renderers found in city prefab!");
            return new Bounds();
        }

        // Start with the first renderer's bounds
        Bounds encompassingBounds = renderers[0].bounds;

        // Expand bounds to encompass all renderers
        foreach (Renderer renderer in renderers)
        {
            encompassingBounds.Encapsulate(renderer.bounds);
        }

        return encompassingBounds;
    }

    // Create a chunk that encapsulates the entire city
    private void CreateChunk(Bounds cityBounds)
    {
        // Create parent GameObject
        generatedChunk = new GameObject(cityPrefab.name + "_Chunk");
        generatedChunk.transform.position = cityPrefab.transform.position;

        // Add chunk components
        CityChunk chunk = generatedChunk.AddComponent<CityChunk>();
        chunk.SetCoordinates(Vector2Int.zero); // Single chunk for whole city

        // Add collider matching city bounds
        BoxCollider collider = generatedChunk.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = citySize;
        // The collider center is stored relative to the chunk, so the world-space bounds center is
        // offset by the chunk position.
        collider.center = cityBounds.center - generatedChunk.transform.position;

        // Add NetworkObject
        generatedChunk.AddComponent<NetworkObject>();

        // Spawn city at the same position as the chunk
        GameObject cityInstance = Instantiate(cityPrefab, cityPrefab.transform.position, cityPrefab.transform.rotation);
        // The city is parented under the chunk so showing or hiding the chunk's NetworkObject
        // moves the city with it.
        cityInstance.transform.parent = generatedChunk.transform;

        // Add visualization
        if (visualizeChunk)
        {
            CreateChunkVisual(generatedChunk, citySize, cityBounds.center - generatedChunk.transform.position);
        }
    }

    // Create visual representation of the chunk bounds
    private void CreateChunkVisual(GameObject chunk, Vector3 size, Vector3 center)
    {
        // Create a cube to represent chunk bounds
        GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
        visual.transform.parent = chunk.transform;
        visual.transform.localPosition = center;
        visual.transform.localScale = size;

        // Style the visual
        Renderer renderer = visual.GetComponent<Renderer>();
        Material material = new Material(Shader.Find("Standard"));
        // Alpha 0.3 is set, though the Standard shader's default opaque mode does not show it.
        material.color = new Color(Random.value, Random.value, Random.value, 0.3f);
        renderer.material = material;

        // Remove collider from visual
        DestroyImmediate(visual.GetComponent<Collider>());
    }
}
