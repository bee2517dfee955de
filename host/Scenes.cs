using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using static GameHost.Build;

namespace GameHost
{
    /// <summary>The game's scenes, built in code from the project's own components with their inspector values.</summary>
    public static partial class Scenes
    {
        /// <summary>The host's command-line options (e.g. a scene's other form).</summary>
        public static string[] Options = new string[0];
        public static bool Option(string name) => Options.Contains(name);

        public static void Register()
        {
            SceneManager.RegisterScene("Login", Login);
            SceneManager.RegisterScene("Main Menu", MainMenu);
            SceneManager.RegisterScene("Framework", Framework);
        }

        static void SceneButtons(Transform canvas, params (string button, string method, string scene)[] buttons)
        {
            var switcher = Obj("SceneSwitcher").AddComponent<SceneSwitcher>();
            Transform panel = Obj("SceneButtons", canvas).transform;
            foreach (var (button, method, scene) in buttons)
            {
                switch (method)
                {
                    case "LoadScene": Button(panel, button, () => switcher.LoadScene(scene)); break;
                    case "ReloadScene": Button(panel, button, () => switcher.ReloadScene(scene)); break;
                    case "LoadSceneAdditive": Button(panel, button, () => switcher.LoadSceneAdditive(scene)); break;
                    case "UnloadScene": Button(panel, button, () => switcher.UnloadScene(scene)); break;
                }
            }
        }

        static void Login()
        {
            Transform canvas = Obj("LoginCanvas").transform;
            SceneButtons(canvas,
                ("LoadMainMenu", "LoadScene", "Main Menu"),
                ("AddMainMenu", "LoadSceneAdditive", "Main Menu"),
                ("UnloadMainMenu", "UnloadScene", "Main Menu"),
                ("ReloadLogin", "ReloadScene", "Login"));
            Obj("GarageManager").AddComponent<GarageManager>();
        }

        static void MainMenu()
        {
            Transform canvas = Obj("MainMenuCanvas").transform;
            SceneButtons(canvas,
                ("LoadLogin", "LoadScene", "Login"),
                ("UnloadMainMenu", "UnloadScene", "Main Menu"));
        }
    }
}
