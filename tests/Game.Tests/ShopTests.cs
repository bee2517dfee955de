using System.Collections.Generic;
using GameHost;
using IxroTro.LoginSystem;
using Xunit;

namespace Game.Tests
{
    [Collection("Backend")]
    public class ShopTests(Backend backend)
    {
        [Fact]
        public void CarShopListsBuysAndSells()
        {
            using var run = backend.SignedIn("cara");
            CarManager cars = CarManager.Instance;
            Assert.True(run.Host.RunUntil(() => Build.Get<List<Car>>(cars, "availableCars").Count > 0));
            Assert.Empty(cars.ownedCars);
            Car car = Build.Get<List<Car>>(cars, "availableCars")[1];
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
        public void UnknownIdsAreRefused()
        {
            using var run = backend.SignedIn("max");
            run.Run("call CarManager CarManager.PurchaseCar 42 1");
            run.Run("call WeaponManager WeaponManager.PurchaseWeapon 77");
            Assert.True(run.Host.RunUntil(() => run.Logged("Error: Request failed: Car not found: 42")
                && run.Logged("Error: Request failed: Weapon not found: 77")));
        }

        [Fact]
        public void BeforeLogInTheManagersRefuse()
        {
            using var run = new GameRun();
            run.Run("call CarManager CarManager.PurchaseCar 1 1");
            run.Run("call WeaponManager WeaponManager.PurchaseWeapon 1");
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Host.Wait(0.1f);
            run.Run("click MainMenuCanvas/FriendRequestPanel/SendButton");
            Assert.True(run.Logged("Error: Player is not logged in. Cannot purchase car."));
            Assert.True(run.Logged("Error: Player is not logged in. Cannot purchase weapon."));
            Assert.True(run.Logged("Error: Player is not logged in. Cannot send friend request."));
        }

        [Fact]
        public void PagesThatAreNotJsonAreReported()
        {
            using var run = backend.SignedIn("bert");
            Build.Set(CarManager.Instance, "apiUrl", "https://games.example/broken.php");
            Build.Set(WeaponManager.Instance, "apiUrl", "https://games.example/broken.php");
            Build.Set(FriendsManager.Instance, "friendSystemUrl", "https://games.example/broken.php");
            run.Run("call CarManager CarManager.GetOwnedCars");
            run.Run("call WeaponManager WeaponManager.GetOwnedWeapons");
            run.Run("call FriendsManager FriendsManager.DeleteFriend 1");
            Assert.True(run.Host.RunUntil(() => run.Logged("Error: JSON Parsing Error: Unexpected character")
                && run.Log.FindAll(l => l.StartsWith("Error: JSON Parsing Error:")).Count == 2
                && run.Logged("Error: Request failed: Fatal error: Uncaught Error in broken.php")));
        }
    }
}
