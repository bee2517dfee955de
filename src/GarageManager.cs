/*
 * Holds a fixed list of garages built in code, each tied to an apartment id, and answers which
 * garages belong to one apartment or to a set of owned apartments.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GarageManager : MonoBehaviour
{
    public static GarageManager Instance { get; private set; }

    [SerializeField] private List<Garage> allGarages = new List<Garage>();

    private void Start()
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

        InitializeGarages();
    }

    /// <summary>
    /// Called from Start and appends, so each call adds the three garages again. Apartment 1 gets
    /// garages 1 and 2, and apartment 2 gets garage 3.
    /// </summary>
    private void InitializeGarages()
    {
        // Example hardcoded garages linked to apartments
        allGarages.Add(new Garage { GarageId = 1, ApartmentId = 1, GarageName = "Luxury Garage"});
        allGarages.Add(new Garage { GarageId = 2, ApartmentId = 1, GarageName = "Basement Garage"});
        allGarages.Add(new Garage { GarageId = 3, ApartmentId = 2, GarageName = "Penthouse Garage"});

        Debug.Log("Garages initialized.");
    }

    public List<Garage> GetGaragesForApartment(int apartmentId)
    {
        return allGarages.Where(g => g.ApartmentId == apartmentId).ToList();
    }

    public List<Garage> GetGaragesForOwnedApartments(List<int> ownedApartmentIds)
    {
        // An empty id list returns an empty list, and for the ids [2] only garage 3 matches. A
        // null list throws as soon as a garage is checked.
        return allGarages.Where(g => ownedApartmentIds.Contains(g.ApartmentId)).ToList();
    }
}

[System.Serializable]
public class Garage
{
    public int GarageId;
    public int ApartmentId;
    public string GarageName;
}
