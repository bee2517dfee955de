/*
 * Drives the car, weapon, mission and friends managers through console-style call commands in a
 * game run, then polls until the manager state or the log shows the expected result. Each test
 * except the logged-out one takes a signed-in session from the shared Backend fixture. The
 * logged-out test builds a bare GameRun instead. Server replies arrive asynchronously, so those
 * assertions sit inside run.Host.RunUntil. Errors raised before any request is sent are checked at
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using IxroTro.LoginSystem;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Tests in the Backend collection share one Backend instance, passed in through the primary
    /// constructor, and xUnit does not run them in parallel with each other.
    /// </summary>
    [Collection("Backend")]
    public class ShopTests(Backend backend)
    {
        [Fact]
        public void CarShopListsBuysAndSells()
        {
            using var run = backend.SignedIn("cara");
            CarManager cars = CarManager.Instance;
            // The catalog arrives only after sign-in, so the test waits for it before picking an
            // entry.
            Assert.True(run.Host.RunUntil(() => Build.Get<List<Car>>(cars, "availableCars").Count > 0));
            Assert.Empty(cars.ownedCars);
            Car car = Build.Get<List<Car>>(cars, "availableCars")[1];
            // The last argument is the garage id, which is checked on the owned car below.
            run.Run($"call CarManager CarManager.PurchaseCar {car.carId} 2");
            Assert.True(run.Host.RunUntil(() => cars.ownedCars.Count == 1));
            Assert.Equal((car.carId, car.carName, 2), (cars.ownedCars[0].carId, cars.ownedCars[0].carName, cars.ownedCars[0].garageId));
            run.Run($"call CarManager CarManager.SellCar {car.carId}");
            Assert.True(run.Host.RunUntil(() => cars.ownedCars.Count == 0));
        }

        [Fact]
        public void WeaponShopListsAndBuys()
        {
            using var run = backend.SignedIn("wes");
            List<Weapon> Owned() => Build.Get<List<Weapon>>(WeaponManager.Instance, "ownedWeapons");
            Assert.True(run.Host.RunUntil(() => Build.Get<List<Weapon>>(WeaponManager.Instance, "availableWeapons").Count > 0));
            Weapon weapon = Build.Get<List<Weapon>>(WeaponManager.Instance, "availableWeapons")[0];
            Assert.Empty(Owned());
            run.Run($"call WeaponManager WeaponManager.PurchaseWeapon {weapon.weaponId}");
            Assert.True(run.Host.RunUntil(() => Owned().Count == 1));
            Assert.Equal((weapon.weapon_name, weapon.damage), (Owned()[0].weapon_name, Owned()[0].damage));
        }

        [Fact]
        public void MissionsStartWithTheBannerAndComplete()
        {
            using var run = backend.SignedIn("mia");
            MissionManager missions = MissionManager.Instance;
            // Waits for more than one mission because the second entry is the one started.
            Assert.True(run.Host.RunUntil(() => missions.availableMissions?.Count > 1));
            Mission mission = missions.availableMissions[1];
            TMP_Text banner = GameObject.Find("MissionBanner/Status").GetComponent<TMP_Text>();
            // The banner starts fully transparent.
            Assert.Equal(0f, banner.color.a);
            // Runs the same mission twice, first succeeding and then failing, so the second pass
            // also shows that a completed mission can be started again.
            foreach (bool success in new[] { true, false })
            {
                // The log is searched only from this index on, so messages from the first pass
                // cannot satisfy the checks of the second.
                int from = run.Log.Count;
                bool LoggedSince(string text) => run.Log.Skip(from).Any(l => l.Contains(text));
                run.Run($"call MissionManager MissionManager.StartMission {mission.missionId}");
                Assert.True(run.Host.RunUntil(() => LoggedSince("Active missions updated. Count: 1")));
                // The start reply written to the log carries the transaction id the manager kept,
                // and CompleteMission is called with that id.
                Assert.True(LoggedSince($"\"transaction_id\":\"{missions.currentTransactionId}\",\"id\":"));
                // After 1.1 s the banner shows the mission name at full alpha.
                run.Host.Wait(1.1f);
                Assert.Equal((mission.missionName, 1f), (banner.text, banner.color.a));
                run.Run($"call MissionManager MissionManager.CompleteMission {missions.currentTransactionId} {success}");
                Assert.True(run.Host.RunUntil(() => LoggedSince("Active missions updated. Count: 0")));
                // The banner is still opaque 9.5 s after completion and clear after another 1.6 s.
                run.Host.Wait(9.5f);
                Assert.Equal(1f, banner.color.a);
                run.Host.Wait(1.6f);
                Assert.Equal(0f, banner.color.a);
            }
        }

        [Fact]
        public void UnknownIdsAreRefused()
        {
            using var run = backend.SignedIn("max");
            run.Run("call CarManager CarManager.PurchaseCar 42 1");
            run.Run("call WeaponManager WeaponManager.PurchaseWeapon 77");
            run.Run("call MissionManager MissionManager.StartMission 99");
            run.Run("call MissionManager MissionManager.CompleteMission 999 true");
            // An empty transaction id is refused before any request is made, so its error is
            // asserted at once. The other four errors need a server round trip and are polled.
            run.Run("call MissionManager MissionManager.CompleteMission \"\" true");
            Assert.True(run.Logged("Error: [MissionManager] Cannot complete mission: missing transaction ID"));
            Assert.True(run.Host.RunUntil(() => run.Logged("Error: Request failed: Car not found: 42")
                && run.Logged("Error: Request failed: Weapon not found: 77") && run.Logged("Error: Request failed: Mission not found: 99")
                && run.Logged("Error: Request failed: Unknown or finished mission transaction: 999")));
        }

        [Fact]
        public void BeforeLogInTheManagersRefuse()
        {
            // A bare GameRun has no signed-in player.
            using var run = new GameRun();
            run.Run("call CarManager CarManager.PurchaseCar 1 1");
            run.Run("call WeaponManager WeaponManager.PurchaseWeapon 1");
            run.Run("call MissionManager MissionManager.StartMission 1");
            // The friend request button is in the main menu, which needs a short wait to load.
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Host.Wait(0.1f);
            run.Run("click MainMenuCanvas/FriendRequestPanel/SendButton");
            Assert.True(run.Logged("Error: Player is not logged in. Cannot purchase car."));
            Assert.True(run.Logged("Error: Player is not logged in. Cannot purchase weapon."));
            Assert.True(run.Logged("Error: Player is not logged in. Cannot start mission."));
            Assert.True(run.Logged("Error: Player is not logged in. Cannot send friend request."));
        }

        [Fact]
        public void PagesThatAreNotJsonAreReported()
        {
            using var run = backend.SignedIn("bert");
            // Each manager's endpoint field is pointed at a page whose body is not JSON.
            Build.Set(CarManager.Instance, "apiUrl", "https://games.example/broken.php");
            Build.Set(WeaponManager.Instance, "apiUrl", "https://games.example/broken.php");
            Build.Set(FriendsManager.Instance, "friendSystemUrl", "https://games.example/broken.php");
            Build.Set(MissionManager.Instance, "apiUrl", "https://games.example/broken.php");
            run.Run("call MissionManager MissionManager.GetActiveMissions");
            run.Run("call CarManager CarManager.GetOwnedCars");
            run.Run("call WeaponManager WeaponManager.GetOwnedWeapons");
            run.Run("call FriendsManager FriendsManager.DeleteFriend 1");
            // The four calls must yield exactly two JSON parse errors, plus one request-failure
            // message and one invalid-response message that each quote the page's text.
            Assert.True(run.Host.RunUntil(() => run.Logged("Error: JSON Parsing Error: Unexpected character")
                && run.Log.FindAll(l => l.StartsWith("Error: JSON Parsing Error:")).Count == 2
                && run.Logged("Error: Request failed: Fatal error: Uncaught Error in broken.php")
                && run.Logged("Error: Invalid JSON response: Fatal error: Uncaught Error in broken.php")));
        }
    }
}
