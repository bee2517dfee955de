using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Scene loading helpers; every method logs an error and does nothing when given a null or empty
/// name.
/// </summary>
public class SceneSwitcher : MonoBehaviour
{
    // Method to reload the current scene
    public void ReloadScene(string sceneName)
    {
        if (!string.IsNullOrEmpty(sceneName))
        {
            // Uses the default Single mode, which unloads all other loaded scenes.
            SceneManager.LoadScene(sceneName);
        }
        else
        {
            Debug.LogError("Scene name is not assigned or is empty.");
        }
    }

    // Method to load a specific scene by name
    public void LoadScene(string sceneName)
    {
        if (!string.IsNullOrEmpty(sceneName))
        {
            SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
        }
        else
        {
            Debug.LogError("Scene name is not assigned or is empty.");
        }
    }

    // Method to additively load a new scene by name
    public void LoadSceneAdditive(string sceneName)
    {
        if (!string.IsNullOrEmpty(sceneName))
        {
            // Additive loading keeps current scenes loaded; the returned operation is not awaited.
            SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        }
        else
        {
            Debug.LogError("Scene name is not assigned or is empty.");
        }
    }

    // Method to unload a specific scene by name
    public void UnloadScene(string sceneName)
    {
        // Skips scenes that are not loaded, since unloading one of those fails.
        if (!string.IsNullOrEmpty(sceneName) && SceneManager.GetSceneByName(sceneName).isLoaded)
        {
            SceneManager.UnloadSceneAsync(sceneName);
        }
        else
        {
            Debug.LogError("Scene name is not assigned, is empty, or the scene is not loaded.");
        }
    }
}
