/*
 * Builds the login and main-menu scenes in code and registers all four scene builders under their
 * names. Options holds the command-line flags, which Option checks by exact match. SceneButtons
 * turns (button, method, scene) triples into buttons that call one SceneSwitcher per call. Login
 * creates four panels and wires the Login component's fields by name to texts, input fields and
 * buttons on those panels. It then passes that component to OAuthManager and adds the account
 * managers. MainMenu builds the profile texts, logout, and two friend-item prefabs, along with two
 * friend-request UIs that share one request item prefab, and finishes with the network menu.
 */
using System.Linq;
using IxroTro.LoginSystem;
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
        /// <summary>
        /// The match is exact and case-sensitive against a whole argument. "--spawner=Complex" or a
        /// value with extra text won't match, and an empty Options gives false.
        /// </summary>
        public static bool Option(string name) => Options.Contains(name);

        /// <summary>
        /// These names are the strings other scenes load by, such as "Main Menu" and "Login" in
        /// SceneButtons, so they must stay identical.
        /// </summary>
        public static void Register()
        {
            SceneManager.RegisterScene("Login", Login);
            SceneManager.RegisterScene("Main Menu", MainMenu);
            SceneManager.RegisterScene("Framework", Framework);
            SceneManager.RegisterScene("Online", Online);
        }

        /// <summary>
        /// Each call creates its own SceneSwitcher object. A method string not listed in the switch
        /// produces no button and no error.
        /// </summary>
        static void SceneButtons(Transform canvas, params (string button, string method, string scene)[] buttons)
        {
            var switcher = Obj("SceneSwitcher").AddComponent<SceneSwitcher>();
            Transform panel = Obj("SceneButtons", canvas).transform;
            foreach (var (button, method, scene) in buttons)
            {
                switch (method)
                {
                    // Each lambda captures this iteration's scene, so every button switches to its
                    // own target.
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
            // These buttons load, add or unload the main menu, and reload this scene.
            SceneButtons(canvas,
                ("LoadMainMenu", "LoadScene", "Main Menu"),
                ("AddMainMenu", "LoadSceneAdditive", "Main Menu"),
                ("UnloadMainMenu", "UnloadScene", "Main Menu"),
                ("ReloadLogin", "ReloadScene", "Login"));
            Obj("GarageManager").AddComponent<GarageManager>();

            // Register, two-factor and forgot-password are created with false, and login with the
            // default.
            Transform login = Panel("LoginPanel", canvas).transform;
            Transform register = Panel("RegisterPanel", canvas, false).transform;
            Transform twoFactor = Panel("TwoFactorPanel", canvas, false).transform;
            Transform forgot = Panel("ForgotPasswordPanel", canvas, false).transform;
            // Every name string must match a field on Login exactly. Each panel gets its own
            // "Message" text, so messages show on the panel they belong to.
            var screen = Add<Login>(canvas.gameObject,
                ("loginPanel", login.gameObject), ("registerPanel", register.gameObject),
                ("twoFactorPanel", twoFactor.gameObject), ("forgotPasswordPanel", forgot.gameObject),
                ("loginMessageText", Text(login, "Message")), ("registerMessageText", Text(register, "Message")),
                ("twoFactorMessageText", Text(twoFactor, "Message")), ("forgotPasswordMessageText", Text(forgot, "Message")),
                ("accountUserName", Field(login, "UserName")), ("accountPassword", Field(login, "Password")),
                ("captchaQuestion", Text(login, "CaptchaQuestion")), ("captchaAnswer", Field(login, "CaptchaAnswer")),
                ("loginButton", Button(login, "LoginButton")), ("createAccountPanelButton", Button(login, "CreateAccountButton")),
                ("forgotPasswordPanelButton", Button(login, "ForgotPasswordButton")),
                ("registerUsername", Field(register, "UserName")), ("registerEmail", Field(register, "Email")),
                ("registerPassword", Field(register, "Password")), ("registerConfirmPassword", Field(register, "ConfirmPassword")),
                ("registerCaptchaQuestion", Text(register, "CaptchaQuestion")), ("registerCaptcha", Field(register, "CaptchaAnswer")),
                ("registerButton", Button(register, "RegisterButton")), ("cancelRegisterButton", Button(register, "CancelButton")),
                ("twoFactorCode", Field(twoFactor, "Code")), ("confirmTwoFactorButton", Button(twoFactor, "ConfirmButton")),
                ("cancelTwoFactorButton", Button(twoFactor, "CancelButton")),
                ("forgotPasswordEmail", Field(forgot, "Email")), ("forgotPasswordCaptchaQuestion", Text(forgot, "CaptchaQuestion")),
                ("forgotPasswordCaptcha", Field(forgot, "CaptchaAnswer")), ("forgotPasswordButton", Button(forgot, "SendButton")),
                ("cancelForgotPasswordButton", Button(forgot, "CancelButton")));
            // OAuthManager receives the Login instance just built. Its two buttons sit on the
            // login panel beside the regular login button.
            Add<OAuthManager>(canvas.gameObject, ("m_Login", screen),
                ("m_googleLoginButton", Button(login, "GoogleButton")), ("m_discordLoginButton", Button(login, "DiscordButton")));

            // Account singletons and the backend's managers; each keeps itself across scenes.
            Obj("UserManager").AddComponent<UserManager>();
            Obj("PlayerDataManager").AddComponent<PlayerDataManager>();
            Obj("FriendsManager").AddComponent<FriendsManager>();
            Obj("CarManager").AddComponent<CarManager>();
            Obj("WeaponManager").AddComponent<WeaponManager>();
            Obj("MissionManager").AddComponent<MissionManager>();
            // The mission banner gets its own Canvas holding a background image and a status text
            // for MissionUIManager.
            GameObject banner = Obj("MissionBanner");
            banner.AddComponent<Canvas>();
            Add<MissionUIManager>(banner, ("backgroundImage", Obj("Background", banner.transform).AddComponent<UnityEngine.UI.Image>()),
                ("missionStatusText", Text(banner.transform, "Status")));
        }

        static void MainMenu()
        {
            Transform canvas = Obj("MainMenuCanvas").transform;
            SceneButtons(canvas,
                ("LoadLogin", "LoadScene", "Login"),
                ("UnloadMainMenu", "UnloadScene", "Main Menu"));

            Transform profile = Obj("Profile", canvas).transform;
            Add<PlayerUIManager>(profile.gameObject, ("usernameText", Text(profile, "Username")),
                ("secondUsernameText", Text(profile, "SecondUsername")), ("levelText", Text(profile, "Level")),
                ("experienceText", Text(profile, "Experience")), ("balanceText", Text(profile, "Balance")), ("nerdCoinsText", Text(profile, "Coins")));
            var logout = Button(canvas, "LogoutButton");
            // The handler is added to the logout button's own object, and its HandleLogout is
            // subscribed to the click.
            logout.onClick.AddListener(logout.gameObject.AddComponent<LogoutHandler>().HandleLogout);

            // This item prefab is shared by FriendsUIManager and the separate
            // FriendRequestsManager below.
            GameObject requestItem = Prefab("FriendRequestItem");
            Add<FriendRequestItem>(requestItem, ("usernameText", Text(requestItem.transform, "Name")),
                ("acceptButton", Button(requestItem.transform, "AcceptButton")), ("rejectButton", Button(requestItem.transform, "RejectButton")));
            GameObject friendItem = Prefab("FriendItem");
            Add<FriendItem>(friendItem, ("usernameText", Text(friendItem.transform, "Name")),
                ("statusText", Text(friendItem.transform, "Status")), ("joinButton", Button(friendItem.transform, "JoinButton")));

            Transform friends = Obj("Friends", canvas).transform;
            Transform tabs = Obj("Tabs", friends).transform;
            // The friends list panel uses the default, and the requests and add-friend panels pass
            // false.
            GameObject list = Panel("FriendsListPanel", friends), requests = Panel("FriendRequestsPanel", friends, false), add = Panel("AddFriendPanel", friends, false);
            var ui = Add<FriendsUIManager>(friends.gameObject,
                ("friendListContent", Obj("Content", list.transform).transform), ("friendItemPrefab", friendItem),
                ("friendRequestListContent", Obj("Content", requests.transform).transform), ("friendRequestItemPrefab", requestItem),
                ("friendUsernameInput", Field(add.transform, "UserName")), ("sendFriendRequestButton", Button(add.transform, "SendButton")),
                ("friendsListPanel", list), ("friendRequestsPanel", requests), ("addFriendPanel", add));
            // The three tab buttons call the UI manager's show methods to switch panels.
            Button(tabs, "FriendsTab", ui.ShowFriendsList);
            Button(tabs, "RequestsTab", ui.ShowFriendRequests);
            Button(tabs, "AddFriendTab", ui.ShowAddFriend);

            // A second, separate request panel with its own input, button and content, fed the
            // same request item prefab.
            Transform older = Obj("FriendRequestPanel", canvas).transform;
            Add<FriendRequestsManager>(older.gameObject, ("friendUsernameInput", Field(older, "UserName")),
                ("sendFriendRequestButton", Button(older, "SendButton")),
                ("friendRequestListContent", Obj("Content", older).transform), ("friendRequestItemPrefab", requestItem));
            // The network menu is added last on the same main-menu canvas.
            NetworkMenu(canvas);
        }
    }
}
