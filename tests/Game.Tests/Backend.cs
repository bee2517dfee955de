using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BackendStandIn;
using IxroTro.LoginSystem;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The backend stand-in, started in process on a free loopback port, with WEB_BASE_URL set to it.</summary>
    public sealed class Backend : IDisposable
    {
        public readonly string Url;
        readonly WebApplication app;
        readonly HttpClient http = new HttpClient();

        public Backend()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            app = BackendServer.Build(new[] { "--urls", Url });
            // A page that is not JSON, as a PHP fatal error would send.
            app.MapPost("/broken.php", () => Results.Text("Fatal error: Uncaught Error in broken.php"));
            app.StartAsync().Wait();
            Environment.SetEnvironmentVariable("WEB_BASE_URL", Url);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WEB_BASE_URL", null);
            app.StopAsync().Wait();
        }

        /// <summary>Posts a form to the path of the URL (its host is replaced, as the game's are) and returns the body.</summary>
        public string Post(string url, params (string key, string value)[] fields)
        {
            var form = new FormUrlEncodedContent(Array.ConvertAll(fields, f => new KeyValuePair<string, string>(f.key, f.value)));
            return http.PostAsync(Url + new Uri(new Uri("https://x.example"), url).PathAndQuery, form).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Registers an account with password "pw" and e-mail NAME@mail.example.</summary>
        public void Register(string name)
        {
            string captcha = (string)JObject.Parse(http.GetStringAsync(Url + "/auth/captcha").Result)["captcha"]["answer"];
            Post("/auth/register", ("username", name), ("email", name + "@mail.example"), ("password", "pw"), ("confirmPassword", "pw"), ("captchaAnswer", captcha));
        }

        /// <summary>Registers the account and signs it in through the Login screen; returns the data folder that keeps its session.</summary>
        public string Session(string name)
        {
            Register(name);
            using var run = new GameRun();
            LogIn(run, name, "pw");
            TwoFactor(run);
            Assert.True(run.Host.RunUntil(InMainMenu));
            return run.DataDir;
        }

        /// <summary>Starts the game on a stored session and waits until the profile is in.</summary>
        public static GameRun Open(string dataDir)
        {
            var run = new GameRun(dataDir);
            Assert.True(run.Host.RunUntil(InMainMenu));
            return run;
        }

        public GameRun SignedIn(string name) => Open(Session(name));

        static bool InMainMenu() => SceneManager.GetActiveScene().name == "Main Menu" && PlayerDataManager.Instance.IsDataFetched;

        /// <summary>Types the texts into the fields of the button's panel, then clicks the button.</summary>
        public static void Submit(GameRun run, string button, params string[] fieldsAndTexts)
        {
            string panel = button.Substring(0, button.LastIndexOf('/') + 1);
            for (int i = 0; i < fieldsAndTexts.Length; i += 2) run.Run($"type {panel}{fieldsAndTexts[i]} {fieldsAndTexts[i + 1]}");
            run.Run("click " + button);
        }

        public static void LogIn(GameRun run, string user, string password)
        {
            Submit(run, "LoginCanvas/LoginPanel/LoginButton", "UserName", user, "Password", password, "CaptchaAnswer", Answer(run, "LoginCanvas/LoginPanel/"));
        }

        /// <summary>Types the code (by default the one the server printed) on the 2FA panel and confirms it.</summary>
        public static void TwoFactor(GameRun run, string code = null)
        {
            Assert.True(run.Host.RunUntil(() => GameObject.Find("LoginCanvas/TwoFactorPanel") != null));
            run.Run("type LoginCanvas/TwoFactorPanel/Code " + (code ?? BackendServer.LastTwoFactorCode));
            run.Run("click LoginCanvas/TwoFactorPanel/ConfirmButton");
        }

        /// <summary>Answers the panel's captcha as the player would; blanks the question so the next answer waits for a new one.</summary>
        public static string Answer(GameRun run, string panel)
        {
            TMP_Text question = GameObject.Find(panel + "CaptchaQuestion").GetComponent<TMP_Text>();
            Assert.True(run.Host.RunUntil(() => question.text != ""));
            Match m = Regex.Match(question.text, @"(\d+) ([-+*]) (\d+)");
            foreach (TMP_Text shown in GameObject.Find("LoginCanvas").GetComponentsInChildren<TMP_Text>(true))
                if (shown.name == "CaptchaQuestion") shown.text = "";
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[3].Value);
            return (m.Groups[2].Value == "+" ? a + b : m.Groups[2].Value == "-" ? a - b : a * b).ToString();
        }

        /// <summary>Runs the game until the texts under the path show the text.</summary>
        public static void See(GameRun run, string path, string text)
        {
            Assert.True(run.Host.RunUntil(() => run.Run("show " + path).Contains(text)), "not shown: " + text);
        }
    }

    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<Backend>
    {
    }
}
