/*
 * Keeps the player's car lists in sync with a server endpoint and sends purchase and sell requests
 * to it. Once player data has been fetched, the PlayerDataManager event marks the player as logged
 * in and triggers fetches of both the available and the owned car lists; until then every public
 * request method only logs an error. All requests go through one coroutine that posts a form with
 * an action name and the current user token, then routes the JSON reply by action. List actions
 * replace the stored list, while a successful purchase or sale starts a fresh owned-car fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using IxroTro.LoginSystem;

public class CarManager : MonoBehaviour
{
    public static CarManager Instance { get; private set; }

    private string apiUrl = "https://games.example/crime-city/php/cars.php";

    [SerializeField] private int purchaseCarId;
    [SerializeField] private int sellCarId;
    [SerializeField] private List<Car> availableCars = new List<Car>();
    [SerializeField] public List<Car> ownedCars = new List<Car>();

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

        // PlayerDataManager.Instance must already exist when Start runs, because this subscription
        // is the only thing that later sets isLoggedIn and unlocks every request.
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
        GetAvailableCars();
        GetOwnedCars();
    }

    public void PurchaseCar(int carId, int garageId)
    {
        if (isLoggedIn)
        {
            Debug.Log($"Purchasing car with ID: {carId} for garage ID: {garageId}");
            StartCoroutine(SendRequest("purchaseCar", carId, garageId));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot purchase car.");
        }
    }

    public void SellCar(int carId)
    {
        if (isLoggedIn)
        {
            Debug.Log($"Selling car with ID: {carId}");
            StartCoroutine(SendRequest("sellCar", carId, 0)); // Garage ID is not needed for selling
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot sell car.");
        }
    }

    public void GetAvailableCars()
    {
        if (isLoggedIn)
        {
            Debug.Log($"Fetching available cars.");
            StartCoroutine(SendRequest("getAvailableCars"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve available cars.");
        }
    }

    public void GetOwnedCars()
    {
        if (isLoggedIn)
        {
            Debug.Log($"Fetching all owned cars.");
            StartCoroutine(SendRequest("getOwnedCars"));
        }
        else
        {
            Debug.LogError("Player is not logged in. Cannot retrieve owned cars.");
        }
    }

    /// <summary>
    /// The defaults of 0 let the list fetches pass only an action. Nothing is returned to the
    /// caller; results land in the list fields or start another request.
    /// </summary>
    private IEnumerator SendRequest(string action, int carId = 0, int garageId = 0)
    {
        WWWForm form = new WWWForm();
        form.AddField("action", action);
        form.AddField("token", UserManager.Instance.Token);

        // carId is sent only for the two actions that name a car, so the list fetches post just
        // the action and the token.
        if (action == "purchaseCar" || action == "sellCar")
        {
            form.AddField("carId", carId);
        }

        // Only add garageId for actions that use it
        if (garageId > 0)
        {
            // SellCar passes 0, so a sale never sends garageId; a purchase with a garage id of 0
            // or less also omits it.
            form.AddField("garageId", garageId);
        }

        using (UnityWebRequest www = UnityWebRequest.Post(apiUrl, form))
        {
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string jsonResponse = www.downloadHandler.text;

                try
                {
                    CarResponseData response = JsonConvert.DeserializeObject<CarResponseData>(jsonResponse);

                    if (response.success)
                    {
                        if (action == "getAvailableCars")
                        {
                            // The data field is typed object, so Newtonsoft leaves it as a JSON
                            // token. ToString turns it back into JSON text, which is then parsed
                            // as a Car list and replaces the previous list wholesale.
                            availableCars = JsonConvert.DeserializeObject<List<Car>>(response.data.ToString());
                            Debug.Log("Available cars updated.");
                        }
                        else if (action == "getOwnedCars")
                        {
                            ownedCars = JsonConvert.DeserializeObject<List<Car>>(response.data.ToString());
                            Debug.Log("Owned cars updated.");
                        }
                        else if (action == "purchaseCar")
                        {
                            Debug.Log("Car purchased successfully!");
                            GetOwnedCars(); // Refresh owned cars
                        }
                        else if (action == "sellCar")
                        {
                            Debug.Log("Car sold successfully!");
                            GetOwnedCars(); // Refresh owned cars
                        }
                    }
                    else
                    {
                        Debug.LogError("Request failed: " + response.message);
                    }
                }
                catch (JsonReaderException jsonException)
                {
                    // Only a JsonReaderException is caught here; a reply that parses but has
                    // success set to false is logged above with its message instead.
                    Debug.LogError("JSON Parsing Error: " + jsonException.Message);
                }
            }
            else
            {
                Debug.LogError("Error sending request: " + www.error);
            }
        }
    }
}

[Serializable]
public class Car
{
    /// <summary>
    /// These attributes map the server's snake_case keys onto the fields, for example car_id onto
    /// carId and sell_price onto sellPrice.
    /// </summary>
    [JsonProperty("car_id")]
    public int carId;
    [JsonProperty("car_name")]
    public string carName;
    [JsonProperty("car_description")]
    public string carDescription;
    [JsonProperty("purchase_price")]
    public float purchasePrice;
    [JsonProperty("sell_price")]
    public float sellPrice;
    [JsonProperty("garage_id")]
    public int garageId;
}

[Serializable]
public class CarResponseData
{
    public bool success;
    public string message;
    /// <summary>
    /// Kept as object so each action can carry a different shape; the two list actions expect a
    /// JSON array of cars here.
    /// </summary>
    public object data;
}
