/*
 * Drives the game's login, profile and friends screens end to end against the backend passed to
 * the class. Each test starts a GameRun, sends it text commands (click, call, show), then checks
 * the shown text with See, log lines with Logged, or any condition with RunUntil. Helpers imported
 * from Backend take a button with field and value pairs (Submit), read the shown captcha (Answer),
 * log in, pass two-factor, and make accounts or runs that are already signed in. Some tests
 * dispose a run and open its data directory again to check what was stored. The tests change
 * process-wide state: environment variables, the console writer, PlayerPrefs and the game's static
 * managers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BackendStandIn;
using IxroTro.LoginSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.Backend;

namespace Game.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which these tests need because they
    /// change the console, environment variables and static game state.
    /// </summary>
    [Collection("Backend")]
    public class AccountTests(Backend backend)
    {
        /// <summary>
        /// Path prefixes of the login, register and forgot-password panels; each target below is
        /// one of them plus a child's name.
        /// </summary>
        const string L = "LoginCanvas/LoginPanel/", R = "LoginCanvas/RegisterPanel/", F = "LoginCanvas/ForgotPasswordPanel/";
        /// <summary>
        /// The two friend-request UIs on the main menu: a tabbed window, and a single panel with
        /// its own send button and list.
        /// </summary>
        const string Friends = "MainMenuCanvas/Friends/", Older = "MainMenuCanvas/FriendRequestPanel/";

        [Fact]
        public void RegisterShowsSuccessAndRefusesWrongCaptchaAndPasswordsThatDiffer()
        {
            using var run = new GameRun();
            run.Run($"click {L}CreateAccountButton");
            // Password and confirmation differ, so the refusal shown is the mismatch, not the
            // wrong captcha.
            Submit(run, R + "RegisterButton", "UserName", "rita", "Email", "rita@mail.example", "Password", "pw", "ConfirmPassword", "px", "CaptchaAnswer", "1");
            See(run, R + "Message", "Passwords don't match");
            // Only the named fields change; name, email and password keep their earlier values, so
            // now only the captcha is wrong.
            Submit(run, R + "RegisterButton", "ConfirmPassword", "pw", "CaptchaAnswer", "999");
            See(run, R + "Message", "Invalid captcha answer");
            // Answer reads the question now shown, so this try passes and the login panel shows
            // the success message.
            Submit(run, R + "RegisterButton", "CaptchaAnswer", Answer(run, R));
            See(run, L + "Message", "Registration successful! Please check your email to confirm your account.");
        }

        [Fact]
        public void LogInByEmailWithTwoFactorOpensMainMenuWithTheProfile_AWrongPasswordGetsANewCaptcha()
        {
            // The account signs in with password pw, by name or by email, as the two log-ins below
            // show.
            backend.Register("lina");
            using var run = new GameRun();
            LogIn(run, "lina", "wrong");
            See(run, L + "Message", "Invalid username/email or password");
            // A failed log-in puts a new captcha question on the login panel.
            See(run, L + "CaptchaQuestion", "What is");

            LogIn(run, "lina@mail.example", "pw");
            TwoFactor(run);
            // Defaults of a new account: level 1, 0 XP, balance 1000, 100 coins, and a second user
            // name equal to the first.
            See(run, "MainMenuCanvas/Profile", "Username: lina\nSecondUsername: lina\nLevel: Level 1\nExperience: XP: 0\nBalance: $ 1000\nCoins: NERD 100");
        }

        [Fact]
        public void CancelAtTwoFactorThenLogInAgainStillWorks()
        {
            backend.Register("carl");
            using var run = new GameRun();
            LogIn(run, "carl", "pw");
            // The cancel is clicked only once the two-factor panel exists; the assert fails if
            // RunUntil never sees it.
            Assert.True(run.Host.RunUntil(() => GameObject.Find("LoginCanvas/TwoFactorPanel") != null));
            run.Run("click LoginCanvas/TwoFactorPanel/CancelButton");
            LogIn(run, "carl", "pw");
            TwoFactor(run);
            // Reaching the Main Menu scene shows that the cancelled attempt left nothing blocking
            // a second log-in.
            Assert.True(run.Host.RunUntil(() => SceneManager.GetActiveScene().name == "Main Menu"));
        }

        [Fact]
        public void StoredSessionSignsInByItself()
        {
            // The run starts with this account's session already stored, so the profile shows with
            // no log-in step.
            using var run = backend.SignedIn("stan");
            See(run, "MainMenuCanvas/Profile", "Username: stan");
        }

        [Fact]
        public void ForgottenPasswordSendsTheResetLink()
        {
            backend.Register("fay");
            using var run = new GameRun();
            run.Run($"click {L}ForgotPasswordButton");
            Submit(run, F + "SendButton", "Email", "fay@mail.example", "CaptchaAnswer", Answer(run, F));
            See(run, L + "Message", "Password reset email sent! Please check your inbox.");
            // Only the path and token query of the link the backend built for the mail are
            // checked.
            Assert.Contains("/auth/reset-password?token=", BackendServer.LastResetLink);
        }

        [Theory]
        [InlineData("Google", false)]
        [InlineData("Discord", false)]
        [InlineData("Google", true)]
        public void ProviderSignInOpensMainMenuWithThatAccount(string provider, bool notJsonFirst)
        {
            using var run = new GameRun();
            // The sign-in URL is read from the console as an [OpenURL] line, so output is captured
            // while clicking.
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            // While the sign-in is pending, the first poll gets a page that is not JSON.
            if (notJsonFirst) Environment.SetEnvironmentVariable("WEB_BASE_URL", backend.Url + "/broken.php?");
            try
            {
                run.Run($"click {L}{provider}Button");
                // One second of game time lets the game poll while the base URL still points at
                // the page that is not JSON.
                if (notJsonFirst) run.Host.Wait(1);
            }
            finally
            {
                // Restored in finally so that a failing click leaves no later test with the
                // captured console or the broken base URL.
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("WEB_BASE_URL", backend.Url);
            }
            // Takes the first URL after "[OpenURL] "; with no such line the value is empty and the
            // next assert fails.
            string url = Regex.Match(printed.ToString(), @"\[OpenURL\] (\S+)").Groups[1].Value;
            Assert.StartsWith($"https://login.example/auth/oauth/{provider.ToLowerInvariant()}?redirect=", url);

            // Posting a user name to that URL completes the provider sign-in as that user, which
            // the waiting game then shows.
            backend.Post(url, ("username", provider + "Player"));
            See(run, "MainMenuCanvas/Profile", "Username: " + provider + "Player");
        }

        [Fact]
        public void LogOutClearsTheSessionAndTheProfile()
        {
            string dir;
            using (var run = backend.SignedIn("olga"))
            {
                run.Run("click MainMenuCanvas/LogoutButton");
                // Logout must remove all three stored session keys and clear the cached player
                // data.
                Assert.False(PlayerPrefs.HasKey("UserToken") || PlayerPrefs.HasKey("UserId") || PlayerPrefs.HasKey("UserEmail"));
                Assert.False(PlayerDataManager.Instance.IsDataFetched);
                Assert.Equal("", PlayerDataManager.Instance.Username);
                // Kept so that a fresh run can open the same directory after this one is disposed.
                dir = run.DataDir;
            }
            using var again = new GameRun(dir);
            // One second for start-up; with no stored session the game must stay in the Login
            // scene.
            again.Host.Wait(1);
            Assert.Equal("Login", SceneManager.GetActiveScene().name);
            Assert.NotNull(GameObject.Find(L + "LoginButton"));
        }

        [Fact]
        public void ProfileChangesAreStoredAndShown()
        {
            string dir;
            using (var run = backend.SignedIn("uma"))
            {
                // The arguments are level, experience and balance, read back in that order in the
                // profile below.
                run.Run("call PlayerDataManager PlayerDataManager.UpdatePlayerData 4 321 5555");
                See(run, "MainMenuCanvas/Profile", "Level 4\nExperience: XP: 321\nBalance: $ 5555");
                dir = run.DataDir;
            }
            // Reopening the saved directory shows the same values, so they were stored, not only
            // held in memory.
            using var again = Open(dir);
            See(again, "MainMenuCanvas/Profile", "Level 4\nExperience: XP: 321\nBalance: $ 5555");
        }

        [Fact]
        public void FriendsUiSendsAcceptsRejectsAndDeletes()
        {
            // Each Session string is opened below as a run signed in as that user.
            string fred = backend.Session("fred"), gina = backend.Session("gina"), hugo = backend.Session("hugo");
            foreach (string sender in new[] { fred, hugo })
            {
                using var run = Open(sender);
                run.Run($"click {Friends}Tabs/AddFriendTab");
                Submit(run, Friends + "AddFriendPanel/SendButton", "UserName", "gina");
                // After a send the name input reads UserName: [], that is, it has been cleared.
                See(run, Friends + "AddFriendPanel", "UserName: []");
            }
            using (var run = Open(gina))
            {
                run.Run($"click {Friends}Tabs/RequestsTab");
                // Both requests are listed, the first sender's first.
                See(run, Friends + "FriendRequestsPanel", "Name: fred\nLabel: AcceptButton\nLabel: RejectButton\nName: hugo");
                // Every item is a FriendRequestItem(Clone), so this path reaches the first one:
                // the first sender's request is accepted.
                run.Run($"click {Friends}FriendRequestsPanel/Content/FriendRequestItem(Clone)/AcceptButton");
                // Waits until the accepted request has left the list, leaving the second sender on
                // top.
                Assert.True(run.Host.RunUntil(() => run.Run($"show {Friends}FriendRequestsPanel").StartsWith("Name: hugo")));
                run.Run($"click {Friends}FriendRequestsPanel/Content/FriendRequestItem(Clone)/RejectButton");
                // Rejecting that request empties the pending requests held by FriendsManager.
                Assert.True(run.Host.RunUntil(() => FriendsManager.Instance.PendingRequests.Count == 0));
                run.Run($"click {Friends}Tabs/FriendsTab");
                See(run, Friends + "FriendsListPanel", "Name: fred\nStatus: accepted");
            }
            using (var run = Open(fred))
            {
                See(run, Friends + "FriendsListPanel", "Name: gina");
                // The friend id comes from the manager's first friend, the only one this user has.
                run.Run($"call FriendsManager FriendsManager.DeleteFriend {FriendsManager.Instance.Friends[0].friend_id}");
                // An empty show output means no friend item is left.
                Assert.True(run.Host.RunUntil(() => run.Run($"show {Friends}FriendsListPanel") == ""));
            }
        }

        [Fact]
        public void OlderPanelSendsListsAcceptsAndRejects()
        {
            string ivan = backend.Session("ivan"), jill = backend.Session("jill"), kurt = backend.Session("kurt");
            foreach (string sender in new[] { ivan, kurt })
            {
                using var run = Open(sender);
                Submit(run, Older + "SendButton", "UserName", "jill");
                // This panel reports a send only in the log, so the test waits for that line.
                Assert.True(run.Host.RunUntil(() => run.Logged("Friend request sent successfully!")));
            }
            using var jills = Open(jill);
            See(jills, Older + "Content", "Name: ivan\nLabel: AcceptButton\nLabel: RejectButton\nName: kurt");
            jills.Run($"click {Older}Content/FriendRequestItem(Clone)/AcceptButton");
            Assert.True(jills.Host.RunUntil(() => jills.Logged("Friend request accepted successfully!")));
            // Accepting on this panel also adds the friend to the tabbed friends list.
            See(jills, Friends + "FriendsListPanel", "Name: ivan");
            Assert.True(jills.Host.RunUntil(() => jills.Run($"show {Older}Content").StartsWith("Name: kurt")));
            jills.Run($"click {Older}Content/FriendRequestItem(Clone)/RejectButton");
            // After the last request is rejected, both the log line and an empty list are awaited.
            Assert.True(jills.Host.RunUntil(() => jills.Logged("Friend request rejected successfully!") && jills.Run($"show {Older}Content") == ""));
        }

        [Fact]
        public void OlderPanelSendsRightAfterSigningIn()
        {
            backend.Register("lena");
            backend.Register("mona");
            using var run = new GameRun();
            LogIn(run, "lena", "pw");
            TwoFactor(run);
            Assert.True(run.Host.RunUntil(() => SceneManager.GetActiveScene().name == "Main Menu"));
            // Only a tenth of a second after the scene change, the panel must already send.
            run.Host.Wait(0.1f);
            Submit(run, Older + "SendButton", "UserName", "mona");
            Assert.True(run.Host.RunUntil(() => run.Logged("Friend request sent successfully!")));
        }

        [Fact]
        public void LoginScreenRefusesMissingOrWrongInput()
        {
            backend.Register("reto");
            using var run = new GameRun();
            // Each submit fills one more field, and the message names the next one missing: name,
            // then password, then captcha.
            run.Run($"click {L}LoginButton");
            See(run, L + "Message", "Username or Email is required");
            Submit(run, L + "LoginButton", "UserName", "reto");
            See(run, L + "Message", "Password is required");
            Submit(run, L + "LoginButton", "Password", "pw");
            See(run, L + "Message", "Captcha is required");

            run.Run($"click {L}CreateAccountButton");
            run.Run($"click {R}RegisterButton");
            See(run, R + "Message", "Username is required");
            // Every field is valid, but the name belongs to an existing account.
            Submit(run, R + "RegisterButton", "UserName", "reto", "Email", "other@mail.example", "Password", "pw", "ConfirmPassword", "pw", "CaptchaAnswer", Answer(run, R));
            See(run, R + "Message", "Username is already taken");

            run.Run($"click {R}CancelButton");
            run.Run($"click {L}ForgotPasswordButton");
            run.Run($"click {F}SendButton");
            See(run, F + "Message", "Email is required");
            Submit(run, F + "SendButton", "Email", "nobody@mail.example", "CaptchaAnswer", Answer(run, F));
            See(run, F + "Message", "No account with that username or email");

            run.Run($"click {F}CancelButton");
            LogIn(run, "reto", "pw");
            // An empty code is refused with a prompt; a code of letters fails with an
            // invalid-response message.
            TwoFactor(run, "");
            See(run, "LoginCanvas/TwoFactorPanel/Message", "2FA Code is required");
            TwoFactor(run, "abc");
            See(run, "LoginCanvas/TwoFactorPanel/Message", "2FA Failed: Invalid response");
        }

        [Fact]
        public void StoredSessionWithAnUnknownTokenStaysOnTheLoginPanel()
        {
            // A new directory with a random name under the temp folder, so no earlier session can
            // be found in it.
            string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
            // Reloaded after the variable changes, so the keys set next go to the new directory
            // that the run then opens.
            PlayerPrefs.Reload();
            PlayerPrefs.SetString("UserToken", "unknown");
            PlayerPrefs.SetInt("UserId", 1);
            PlayerPrefs.SetString("UserEmail", "x@mail.example");
            using var run = new GameRun(dir);
            // The unknown token gets HTTP 401, which the login panel shows while the scene stays
            // Login.
            See(run, L + "Message", "Failed to fetch user details: HTTP/1.1 401");
            Assert.Equal("Login", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void FriendRequestsWithoutANameToNobodyOrToOneselfAreRefused()
        {
            using var run = backend.SignedIn("nora");
            run.Run($"click {Friends}Tabs/AddFriendTab");
            run.Run($"click {Friends}AddFriendPanel/SendButton");
            // Checked at once, without waiting: the empty-name warning is logged during the click
            // itself.
            Assert.True(run.Logged("Warning: Friend username input is empty"));
            Submit(run, Friends + "AddFriendPanel/SendButton", "UserName", "nobody");
            // An unknown name is answered by the backend, so its error is awaited.
            Assert.True(run.Host.RunUntil(() => run.Logged("Error: Friend action 'sendFriendRequest' failed: User not found")));
            // The user's own name in other letter case is refused too, and at once.
            Submit(run, Older + "SendButton", "UserName", "NORA");
            Assert.True(run.Logged("Error: You cannot send a friend request to yourself."));
        }
    }
}
