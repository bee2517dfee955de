/*
 * Checks scene switching by clicking buttons and calling SceneSwitcher methods, then reading the
 * "Loaded scenes" line that the "show" command prints. It also checks that reloading keeps a
 * single persistent GarageManager, and it tests GarageManager's lookups by apartment. Carriage
 * returns are stripped before matching, so "\n" matches on either line ending.
 */
using GameHost;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SceneTests
    {
        [Fact]
        public void SceneSwitcherButtonsLoadAddAndUnloadScenes()
        {
            using var run = new GameRun();
            run.Run("click LoginCanvas/SceneButtons/AddMainMenu");
            Assert.Contains("Loaded scenes: Login (active), Main Menu", run.Run("show"));

            run.Run("click MainMenuCanvas/SceneButtons/UnloadMainMenu");
            // The trailing newline proves that nothing follows Login on that line, so Main Menu is
            // gone.
            Assert.Contains("Loaded scenes: Login (active)\n", run.Run("show").Replace("\r", ""));

            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            string shown = run.Run("show");
            Assert.Contains("Loaded scenes: Main Menu (active)", shown);
            // After Login is replaced, GarageManager is listed, indented, in the DontDestroyOnLoad
            // section that follows the marker.
            Assert.Contains("\n  GarageManager", shown.Replace("\r", "").Split("[DontDestroyOnLoad]")[1]);
        }

        [Fact]
        public void EmptyNameOrSceneNotLoadedLogsTheErrorAndChangesNothing()
        {
            using var run = new GameRun();
            run.Run("click LoginCanvas/SceneButtons/UnloadMainMenu");
            // Unloading a scene that is not loaded, and loading an empty name either way, each log
            // their own error; after all three, only Login is loaded.
            Assert.True(run.Logged("Error: Scene name is not assigned, is empty, or the scene is not loaded."));
            run.Run("call SceneSwitcher SceneSwitcher.LoadScene \"\"");
            run.Run("call SceneSwitcher SceneSwitcher.LoadSceneAdditive \"\"");
            Assert.True(run.Logged("Error: Scene name is not assigned or is empty."));
            Assert.Contains("Loaded scenes: Login (active)\n", run.Run("show").Replace("\r", ""));
        }

        [Fact]
        public void ReloadSceneRebuildsItAndKeepsOneGarageManager()
        {
            using var run = new GameRun();
            GameObject button = GameObject.Find("LoginCanvas/SceneButtons/LoadMainMenu");
            run.Run("click LoginCanvas/SceneButtons/ReloadLogin");
            run.Host.Wait(0.1f);
            // The button was found before the reload; Unity's == reports a destroyed object as
            // null, so the original button must be gone and a new one found in its place.
            Assert.True(button == null);
            Assert.NotNull(GameObject.Find("LoginCanvas/SceneButtons/LoadMainMenu"));
            // Reloading must not add a second GarageManager.
            Assert.Single(Object.FindObjectsByType<GarageManager>(FindObjectsSortMode.None));
        }

        [Fact]
        public void GarageLookupsByApartment()
        {
            using var run = new GameRun();
            // Apartment 1 has garages 1 and 2, returned as JSON.
            Assert.Equal("=> [{\"GarageId\":1,\"ApartmentId\":1,\"GarageName\":\"Luxury Garage\"},{\"GarageId\":2,\"ApartmentId\":1,\"GarageName\":\"Basement Garage\"}]",
                run.Run("call GarageManager GarageManager.GetGaragesForApartment 1").Trim());
            // Owned apartments 1 and 2 together give garages 1, 2 and 3; an unknown apartment, 9,
            // gives the empty list.
            Assert.Equal(new[] { 1, 2, 3 }, GarageManager.Instance.GetGaragesForOwnedApartments(new System.Collections.Generic.List<int> { 1, 2 }).ConvertAll(g => g.GarageId));
            Assert.Equal("=> []", run.Run("call GarageManager GarageManager.GetGaragesForApartment 9").Trim());
        }
    }
}
