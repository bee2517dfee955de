/*
 * Fetches the weapon catalogue and the player's owned weapons from a web endpoint and sends weapon
 * purchases to it, all as form POST requests carrying the current user token. Nothing is requested
 * until PlayerDataManager raises OnPlayerDataFetched, which marks the player logged in and starts
 * both list requests; before that, the public methods only log an error. Each call runs
 * SendRequest as a coroutine, which parses the shared response envelope. On success it replaces
 * the matching list or, after a purchase, fetches the owned list again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using Newtonsoft.Json;
using UnityEngine.Networking;
using IxroTro.LoginSystem;

// Class to represent the weapon object based on getAvailableWeapons and getOwnedWeapons methods
[Serializable]
public class Weapon
{
    [JsonProperty("weapon_id")]
    public int weaponId;

    [JsonProperty("weapon_name")]
    public string weapon_name;

    [JsonProperty("description")]
    public string description;

    [JsonProperty("price")]
    public float price;

    [JsonProperty("Damage")]
    public float damage;

    [JsonProperty("fire_rate")]
    public float fire_rate;

    [JsonProperty("reload_time")]
    public float reload_time;

    [JsonProperty("weapon_range")]
    public float weapon_range;

    [JsonProperty("accuracy")]
    public float accuracy;

    [JsonProperty("weight")]
    public float weight;
}

/// <summary>
/// Envelope shared by every action; data is left untyped so its content can be re-read as a weapon
/// list for the list actions.
/// </summary>
[Serializable]
public class WeaponResponseData
{
    public bool success;
    public string message;
    public object data;
}

public class WeaponManager : MonoBehaviour
{
    public static WeaponManager Instance { get; private set; }

    private string apiUrl = "https://games.example/crime-city/php/weapons.php";

    [SerializeField]
    private List<Weapon> availableWeapons = new List<Weapon>();
    [SerializeField]
    private List<Weapon> ownedWeapons = new List<Weapon>();
    [SerializeField]
    private int purchaseWeaponId;
    /// <summary>
    /// Only ever set to true, in OnPlayerDataFetched; nothing in this class clears it.
    /// </summary>
    private bool isLoggedIn = false;

    void Start()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }

        // Subscribe to PlayerDataManager
        PlayerDataManager.Instance.OnPlayerDataFetched += OnPlayerDataFetched;
    }

    void OnDestroy()
    {
        if (PlayerDataManager.Instance != null)
        {
            PlayerDataManager.Instance.OnPlayerDataFetched -= OnPlayerDataFetched;
        }
    }

    private void OnPlayerDataFetched()
    {
        isLoggedIn = true;

        // The two requests run as separate coroutines, so either list may be filled first.
        GetAvailableWeapons();
        GetOwnedWeapons();
    }

    public void PurchaseWeapon(int weaponId)
    {
        if (isLoggedIn)
        {
            StartCoroutine(SendRequest("purchaseWeapon", weaponId));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot purchase weapon.");
        }
    }

    public void GetAvailableWeapons()
    {
        if (isLoggedIn)
        {
            StartCoroutine(SendRequest("getAvailableWeapons"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve available weapons.");
        }
    }

    public void GetOwnedWeapons()
    {
        if (isLoggedIn)
        {
            StartCoroutine(SendRequest("getOwnedWeapons"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve owned weapons.");
        }
    }

    IEnumerator SendRequest(string action, int weaponId = 0)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", action);
        form.AddField("token", UserManager.Instance.Token);
        // weaponId is sent only for purchases; the default of 0 is never sent for the two list
        // actions.
        if (action == "purchaseWeapon") { form.AddField("weaponId", weaponId); }

        using (UnityWebRequest www = UnityWebRequest.Post(apiUrl, form))
        {
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseJson = www.downloadHandler.text;
                Debug.Log($"Received response JSON: {responseJson}");

                try
                {
                    WeaponResponseData response = JsonConvert.DeserializeObject<WeaponResponseData>(responseJson);

                    if (response.success)
                    {
                        // Handle response based on action
                        if (action == "getAvailableWeapons")
                        {
                            // Newtonsoft leaves the untyped data as a JSON token, so ToString
                            // turns it back into JSON text, which is parsed a second time into
                            // weapons; the whole list is replaced, not merged.
                            availableWeapons = JsonConvert.DeserializeObject<List<Weapon>>(response.data.ToString());
                            Debug.Log("Available weapons retrieved successfully.");
                        }
                        else if (action == "getOwnedWeapons")
                        {
                            ownedWeapons = JsonConvert.DeserializeObject<List<Weapon>>(response.data.ToString());
                            Debug.Log("Owned weapons retrieved successfully.");
                        }
                        else if (action == "purchaseWeapon")
                        {
                            Debug.Log("Weapon purchased successfully!");
                            // Refreshes ownedWeapons through a new request rather than adding the
                            // bought weapon locally.
                            GetOwnedWeapons(); // Refresh owned weapons
                        }
                    }
                    else
                    {
                        Debug.LogError($"Request failed: {response.message}");
                    }
                }
                catch (JsonException e)
                {
                    Debug.LogError($"JSON Parsing Error: {e.Message}");
                }
            }
            else
            {
                Debug.LogError($"Error sending request: {www.error}");
                Debug.LogError($"Error response: {www.downloadHandler.text}");
            }
        }
    }
}
