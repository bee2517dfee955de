// Stand-in for the game backend's car shop, weapon shop and missions (cars.php, weapons.php, missions.php).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BackendStandIn
{
    record CarItem(int Id, string Name, string Description, float Price, float SellPrice);
    record WeaponItem(int Id, string Name, string Description, float Price, float Damage, float FireRate, float ReloadTime, float Range, float Accuracy, float Weight);
    record MissionItem(int Id, string Name, string Description, float Reward, int Cooldown, int Difficulty);

    class MissionRun
    {
        public string Id;
        public int AccountId;
        public MissionItem Mission;
        public string StartTime;
        public string CompletionTime;
        public string Status; // active, completed or failed
    }

    class Shop
    {
        static readonly CarItem[] Cars =
        {
            new CarItem(1, "Coupe", "A quick two-door coupe for the city.", 12000, 8000),
            new CarItem(2, "Pickup", "A sturdy pickup with room in the back.", 18000, 12000),
            new CarItem(3, "Sports Car", "Fast and loud.", 45000, 30000),
        };

        static readonly WeaponItem[] Weapons =
        {
            new WeaponItem(1, "Pistol", "A light sidearm.", 500, 20, 3, 1.2f, 40, 0.8f, 1.1f),
            new WeaponItem(2, "Shotgun", "Strong at close range.", 1500, 60, 1, 2.5f, 15, 0.5f, 3.4f),
            new WeaponItem(3, "Rifle", "Accurate at long range.", 3000, 35, 8, 2, 120, 0.9f, 3.9f),
        };

        static readonly MissionItem[] Missions =
        {
            new MissionItem(1, "Delivery Run", "Bring the package across town.", 250, 60, 1),
            new MissionItem(2, "Street Race", "Win a race through the city.", 600, 300, 2),
            new MissionItem(3, "Heist", "Empty the vault and get away.", 2000, 900, 3),
        };

        readonly Accounts accounts;
        readonly Dictionary<int, Dictionary<int, int>> ownedCars = new Dictionary<int, Dictionary<int, int>>(); // account -> car -> garage
        readonly Dictionary<int, List<int>> ownedWeapons = new Dictionary<int, List<int>>();
        readonly List<MissionRun> runs = new List<MissionRun>();

        public Shop(Accounts accounts)
        {
            this.accounts = accounts;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/crime-city/php/cars.php", (HttpRequest r) => Handle(r, CarAction));
            app.MapPost("/crime-city/php/weapons.php", (HttpRequest r) => Handle(r, WeaponAction));
            app.MapPost("/crime-city/php/missions.php", (HttpRequest r) => Handle(r, MissionAction));
        }

        /// <summary>Reads the form, finds the account by its token and runs the action under the data lock.</summary>
        async Task<IResult> Handle(HttpRequest request, Func<Account, IFormCollection, IResult> action)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            lock (accounts.Lock)
            {
                Account account = accounts.ByToken(form["token"]);
                return account == null ? Accounts.Reply(false, "Invalid token") : action(account, form);
            }
        }

        static int Int(IFormCollection form, string key)
        {
            return int.TryParse(form[key], out int value) ? value : 0;
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        }

        static object CarRow(CarItem c, int garageId)
        {
            return new { car_id = c.Id, car_name = c.Name, car_description = c.Description, purchase_price = c.Price, sell_price = c.SellPrice, garage_id = garageId };
        }

        IResult CarAction(Account account, IFormCollection form)
        {
            if (!ownedCars.TryGetValue(account.Id, out Dictionary<int, int> owned))
            {
                owned = ownedCars[account.Id] = new Dictionary<int, int>();
            }
            string action = form["action"];
            int carId = Int(form, "carId");
            CarItem car = Cars.FirstOrDefault(c => c.Id == carId);
            switch (action)
            {
                case "getAvailableCars":
                    return Accounts.Reply(true, "Available cars", Cars.Select(c => CarRow(c, 0)).ToList());
                case "getOwnedCars":
                    return Accounts.Reply(true, "Owned cars", owned.Select(o => CarRow(Cars.First(c => c.Id == o.Key), o.Value)).ToList());
                case "purchaseCar":
                    if (car == null)
                    {
                        return Accounts.Reply(false, "Car not found: " + carId);
                    }
                    if (owned.ContainsKey(carId))
                    {
                        return Accounts.Reply(false, "You already own the " + car.Name);
                    }
                    owned[carId] = Int(form, "garageId");
                    return Accounts.Reply(true, "Purchased the " + car.Name);
                case "sellCar":
                    if (car == null)
                    {
                        return Accounts.Reply(false, "Car not found: " + carId);
                    }
                    if (!owned.Remove(carId))
                    {
                        return Accounts.Reply(false, "You do not own the " + car.Name);
                    }
                    return Accounts.Reply(true, "Sold the " + car.Name);
                default:
                    return Accounts.Reply(false, "Unknown action: " + action);
            }
        }

        static object WeaponRow(WeaponItem w)
        {
            return new { weapon_id = w.Id, weapon_name = w.Name, description = w.Description, price = w.Price, Damage = w.Damage, fire_rate = w.FireRate, reload_time = w.ReloadTime, weapon_range = w.Range, accuracy = w.Accuracy, weight = w.Weight };
        }

        IResult WeaponAction(Account account, IFormCollection form)
        {
            if (!ownedWeapons.TryGetValue(account.Id, out List<int> owned))
            {
                owned = ownedWeapons[account.Id] = new List<int>();
            }
            string action = form["action"];
            switch (action)
            {
                case "getAvailableWeapons":
                    return Accounts.Reply(true, "Available weapons", Weapons.Select(WeaponRow).ToList());
                case "getOwnedWeapons":
                    return Accounts.Reply(true, "Owned weapons", owned.Select(id => WeaponRow(Weapons.First(w => w.Id == id))).ToList());
                case "purchaseWeapon":
                    int weaponId = Int(form, "weaponId");
                    WeaponItem weapon = Weapons.FirstOrDefault(w => w.Id == weaponId);
                    if (weapon == null)
                    {
                        return Accounts.Reply(false, "Weapon not found: " + weaponId);
                    }
                    if (owned.Contains(weaponId))
                    {
                        return Accounts.Reply(false, "You already own the " + weapon.Name);
                    }
                    owned.Add(weaponId);
                    return Accounts.Reply(true, "Purchased the " + weapon.Name);
                default:
                    return Accounts.Reply(false, "Unknown action: " + action);
            }
        }

        static IResult MissionReply(bool success, string message, string transactionId = null, object data = null)
        {
            return Results.Json(new { success, message, transactionId, data });
        }

        object RunRow(MissionRun run)
        {
            List<MissionRun> tries = runs.Where(r => r.AccountId == run.AccountId && r.Mission == run.Mission).ToList();
            int finished = tries.Count(r => r.Status != "active");
            float successRate = finished == 0 ? 0 : 100f * tries.Count(r => r.Status == "completed") / finished;
            return new
            {
                transaction_id = run.Id, id = run.AccountId, mission_id = run.Mission.Id, mission_name = run.Mission.Name,
                start_time = run.StartTime, completion_time = run.CompletionTime, reward = run.Mission.Reward, status = run.Status,
                attempts = tries.Count, success_rate = successRate
            };
        }

        IResult MissionAction(Account account, IFormCollection form)
        {
            string action = form["action"];
            List<MissionRun> active = runs.Where(r => r.AccountId == account.Id && r.Status == "active").ToList();
            switch (action)
            {
                case "getAvailableMissions":
                    return MissionReply(true, "Available missions", null, Missions.Select(m => new
                    {
                        mission_id = m.Id, mission_name = m.Name, description = m.Description, reward = m.Reward,
                        cooldown = m.Cooldown, difficulty_level = m.Difficulty, status = active.Any(r => r.Mission == m) ? "active" : "available"
                    }).ToList());
                case "getActiveMissions":
                    return MissionReply(true, "Active missions", null, active.Select(RunRow).ToList());
                case "startMission":
                    int missionId = Int(form, "missionId");
                    MissionItem mission = Missions.FirstOrDefault(m => m.Id == missionId);
                    if (mission == null)
                    {
                        return MissionReply(false, "Mission not found: " + missionId);
                    }
                    if (active.Any(r => r.Mission == mission))
                    {
                        return MissionReply(false, mission.Name + " is already running");
                    }
                    MissionRun run = new MissionRun { Id = (runs.Count + 1).ToString(), AccountId = account.Id, Mission = mission, StartTime = Now(), Status = "active" };
                    runs.Add(run);
                    return MissionReply(true, "Started " + mission.Name, run.Id, RunRow(run));
                case "completeMission":
                    string transactionId = form["missionTransactionId"];
                    MissionRun started = active.FirstOrDefault(r => r.Id == transactionId);
                    if (started == null)
                    {
                        return MissionReply(false, "Unknown or finished mission transaction: " + transactionId);
                    }
                    bool success = form["success"] == "1";
                    started.Status = success ? "completed" : "failed";
                    started.CompletionTime = Now();
                    return MissionReply(true, (success ? "Completed " : "Failed ") + started.Mission.Name, started.Id, RunRow(started));
                default:
                    return MissionReply(false, "Unknown action: " + action);
            }
        }
    }
}
