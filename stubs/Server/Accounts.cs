// Stand-in for the account server and the backend's account parts: captcha, sign-in, 2FA, provider sign-in, profile, friends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BackendStandIn
{
    class Account
    {
        public int Id;
        public string Username;
        public string Email;
        public string PasswordHash; // null for an account made by provider sign-in
        public int Coins = 100;
        public Profile Profile;     // null until initializePlayer
    }

    class Profile
    {
        public int Level;
        public int Experience;
        public int Balance;
    }

    class Friendship
    {
        public int Id;
        public int SenderId;
        public int ReceiverId;
        public string Status; // pending or accepted; a rejected or deleted one is removed
        public string CreatedAt;
    }

    class Accounts
    {
        const string CallbackPath = "/crime-city/php/oauth_callback.php";

        /// <summary>One lock for all account data, the shop's too.</summary>
        public readonly object Lock = new object();

        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, int> tokens = new Dictionary<string, int>();
        readonly List<(int Answer, DateTime Issued)> captchas = new List<(int, DateTime)>();
        readonly Dictionary<int, string> twoFactorCodes = new Dictionary<int, string>();
        readonly Dictionary<string, int> oauthCodes = new Dictionary<string, int>();
        readonly Dictionary<string, string> oauthSessions = new Dictionary<string, string>();
        readonly List<Friendship> friendships = new List<Friendship>();
        int nextFriendshipId = 1;

        public void Map(WebApplication app)
        {
            app.MapGet("/auth/captcha", Captcha);
            app.MapPost("/auth/login", Login);
            app.MapPost("/auth/confirm-2fa", ConfirmTwoFactor);
            app.MapPost("/auth/register", Register);
            app.MapPost("/auth/forgot-password", ForgotPassword);
            app.MapGet("/api/user/details", UserDetails);
            foreach (string provider in new[] { "google", "discord" })
            {
                app.MapGet("/auth/oauth/" + provider, (HttpRequest r) => ProviderForm(provider, r.Query["redirect"]));
                app.MapPost("/auth/oauth/" + provider, (HttpRequest r) => ProviderSignIn(provider, r));
            }
            app.MapGet(CallbackPath, (HttpRequest r) => OAuthCallback(r.Query["session"], r.Query["code"]));
            app.MapPost("/crime-city/php/oauth.php", OAuthStatus);
            app.MapPost("/crime-city/php/game_api.php", GameApi);
            app.MapPost("/crime-city/php/friend-system.php", Friends);
            app.MapPost("/crime-city/php/friend-request-system.php", Friends);
            app.MapPost("/games/crime-city/php/friend-request-system.php", OlderFriendRequests);
        }

        /// <summary>The account holding this token, or null. Callers hold Lock.</summary>
        public Account ByToken(string token)
        {
            return token != null && tokens.TryGetValue(token, out int id) ? ById(id) : null;
        }

        Account ById(int id)
        {
            return accounts.FirstOrDefault(a => a.Id == id);
        }

        Account ByName(string name)
        {
            return accounts.FirstOrDefault(a => string.Equals(a.Username, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        Account ByNameOrEmail(string text)
        {
            return ByName(text) ?? accounts.FirstOrDefault(a => string.Equals(a.Email, text?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        Account Create(string username, string email, string passwordHash)
        {
            Account account = new Account { Id = accounts.Count + 1, Username = username.Trim(), Email = email.Trim(), PasswordHash = passwordHash };
            accounts.Add(account);
            return account;
        }

        string NewToken(Account account)
        {
            string token = RandomHex();
            tokens[token] = account.Id;
            return token;
        }

        static string RandomHex()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        static string Hash(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        }

        static IResult Fail(string error)
        {
            return Results.Json(new { success = false, error });
        }

        /// <summary>A success, message and data answer, the form the backend's PHP endpoints use.</summary>
        internal static IResult Reply(bool success, string message, object data = null)
        {
            return Results.Json(new { success, message, data });
        }

        IResult Captcha()
        {
            int a = Random.Shared.Next(1, 10);
            int b = Random.Shared.Next(1, 10);
            int op = Random.Shared.Next(3);
            if (op == 1 && b > a)
            {
                (a, b) = (b, a);
            }
            int answer = op == 0 ? a + b : op == 1 ? a - b : a * b;
            string question = $"What is {a} {"+-*"[op]} {b}?";
            lock (Lock)
            {
                captchas.Add((answer, DateTime.UtcNow));
            }
            return Results.Json(new { captcha = new { question, answer = answer.ToString() } });
        }

        /// <summary>
        /// The game sends only the answer, so it may match any captcha still outstanding (issued in
        /// the last ten minutes); a match is used up. Callers hold Lock.
        /// </summary>
        bool TakeCaptcha(string given)
        {
            captchas.RemoveAll(c => DateTime.UtcNow - c.Issued > TimeSpan.FromMinutes(10));
            if (!int.TryParse(given?.Trim(), out int n))
            {
                return false;
            }
            int i = captchas.FindIndex(c => c.Answer == n);
            if (i < 0)
            {
                return false;
            }
            captchas.RemoveAt(i);
            return true;
        }

        async Task<IResult> Login(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            lock (Lock)
            {
                if (!TakeCaptcha(form["captchaAnswer"]))
                {
                    return Fail("Invalid captcha answer");
                }
                Account account = ByNameOrEmail(form["usernameOrEmail"]);
                if (account == null || account.PasswordHash == null || account.PasswordHash != Hash(form["password"]))
                {
                    return Fail("Invalid username/email or password");
                }
                string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                twoFactorCodes[account.Id] = code;
                BackendServer.LastTwoFactorCode = code;
                Console.WriteLine($"[mail to {account.Email}] 2FA code for {account.Username}: {code}");
                return Results.Json(new { success = true, userId = account.Id, username = account.Username, token = (string)null, redirectUrl = "/auth/confirm-2fa", error = (string)null });
            }
        }

        async Task<IResult> ConfirmTwoFactor(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            lock (Lock)
            {
                string given = form["code"];
                if (!int.TryParse(form["userId"], out int id) || !twoFactorCodes.TryGetValue(id, out string code) || code != given?.Trim())
                {
                    return Fail("Invalid or expired 2FA code");
                }
                twoFactorCodes.Remove(id);
                Account account = ById(id);
                return Results.Json(new { success = true, userId = account.Id, email = account.Email, token = NewToken(account), username = account.Username, coins = account.Coins });
            }
        }

        async Task<IResult> Register(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            string username = form["username"], email = form["email"], password = form["password"];
            lock (Lock)
            {
                if (!TakeCaptcha(form["captchaAnswer"]))
                {
                    return Fail("Invalid captcha answer");
                }
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                {
                    return Fail("Username, email and password are required");
                }
                if (password != form["confirmPassword"])
                {
                    return Fail("Passwords do not match");
                }
                if (ByName(username) != null)
                {
                    return Fail("Username is already taken");
                }
                if (accounts.Any(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return Fail("Email is already registered");
                }
                Account account = Create(username, email, Hash(password));
                Console.WriteLine($"Registered account {account.Id}: {account.Username} ({account.Email})");
                return Results.Json(new { success = true, userId = account.Id, username = account.Username, error = (string)null });
            }
        }

        async Task<IResult> ForgotPassword(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            lock (Lock)
            {
                if (!TakeCaptcha(form["captchaAnswer"]))
                {
                    return Fail("Invalid captcha answer");
                }
                Account account = ByNameOrEmail(form["usernameOrEmail"]);
                if (account == null)
                {
                    return Fail("No account with that username or email");
                }
                string link = $"{request.Scheme}://{request.Host}/auth/reset-password?token={RandomHex()}";
                BackendServer.LastResetLink = link;
                Console.WriteLine($"[mail to {account.Email}] Password reset link for {account.Username}: {link}");
                return Results.Json(new { success = true, error = (string)null });
            }
        }

        IResult UserDetails(HttpRequest request)
        {
            string header = request.Headers.Authorization;
            lock (Lock)
            {
                Account account = header != null && header.StartsWith("Bearer ") ? ByToken(header.Substring(7).Trim()) : null;
                if (account == null)
                {
                    return Results.Json(new { success = false, error = "Invalid or missing token" }, statusCode: 401);
                }
                return Results.Json(new { success = true, user = new { id = account.Id, username = account.Username, email = account.Email, coins = account.Coins } });
            }
        }

        static string Title(string provider)
        {
            return char.ToUpperInvariant(provider[0]) + provider.Substring(1);
        }

        static IResult Page(string body, int status = 200)
        {
            return Results.Content("<!doctype html><html><body>" + body + "</body></html>", "text/html", Encoding.UTF8, status);
        }

        /// <summary>The provider's page: asks which account signs in and posts back to itself.</summary>
        IResult ProviderForm(string provider, string redirect)
        {
            return Page($"<h1>Sign in with {Title(provider)}</h1><form method=\"post\">"
                + $"<input type=\"hidden\" name=\"redirect\" value=\"{WebUtility.HtmlEncode(redirect)}\">"
                + "<label>Account name <input name=\"username\"></label> <button type=\"submit\">Sign in</button></form>");
        }

        /// <summary>
        /// Signs the named account in, creating it on first use, and completes the callback URL
        /// (redirect, from the form or the query). Its host is ignored as everywhere here, so the
        /// callback is run in this server directly and its page returned.
        /// </summary>
        async Task<IResult> ProviderSignIn(string provider, HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            string username = form["username"];
            string redirect = form.ContainsKey("redirect") ? form["redirect"] : request.Query["redirect"];
            if (string.IsNullOrWhiteSpace(username))
            {
                return Page("<p>Enter an account name.</p>", 400);
            }
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out Uri callback) || callback.AbsolutePath != CallbackPath)
            {
                return Page("<p>Unknown redirect URL.</p>", 400);
            }
            string code = RandomHex();
            lock (Lock)
            {
                Account account = ByName(username) ?? Create(username, $"{username.Trim()}@{provider}.example", null);
                oauthCodes[code] = account.Id;
                Console.WriteLine($"{Title(provider)} sign-in: {account.Username}");
            }
            return OAuthCallback(HttpUtility.ParseQueryString(callback.Query)["session"], code);
        }

        /// <summary>The game backend's callback: trades the provider's code for a token kept for the session.</summary>
        IResult OAuthCallback(string session, string code)
        {
            lock (Lock)
            {
                if (string.IsNullOrEmpty(session) || code == null || !oauthCodes.TryGetValue(code, out int id))
                {
                    return Page("<p>Sign-in failed.</p>", 400);
                }
                oauthCodes.Remove(code);
                Account account = ById(id);
                oauthSessions[session] = NewToken(account);
                return Page($"<p>Signed in as {WebUtility.HtmlEncode(account.Username)}. You can return to the game.</p>");
            }
        }

        async Task<IResult> OAuthStatus(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            if (form["action"] != "checkOAuthStatus")
            {
                return Results.Json(new { success = false, token = (string)null, message = "Unknown action" });
            }
            lock (Lock)
            {
                string session = form["session"];
                if (session != null && oauthSessions.TryGetValue(session, out string token))
                {
                    return Results.Json(new { success = true, token, message = "Signed in" });
                }
                return Results.Json(new { success = false, token = (string)null, message = "Waiting for sign-in" });
            }
        }

        static object ProfileRow(Account account)
        {
            Profile p = account.Profile;
            return p == null ? null : new { id = account.Id, level = p.Level, experience = p.Experience, balance = p.Balance };
        }

        async Task<IResult> GameApi(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            string action = form["action"];
            lock (Lock)
            {
                Account account = ByToken(form["token"]);
                if (account == null)
                {
                    return Reply(false, "Invalid token");
                }
                switch (action)
                {
                    case "fetchPlayerData":
                        return Reply(true, account.Profile == null ? "Player not initialized" : "Player data fetched", ProfileRow(account));
                    case "initializePlayer":
                        if (account.Profile != null)
                        {
                            return Reply(true, "Player already initialized", ProfileRow(account));
                        }
                        account.Profile = new Profile { Level = 1, Experience = 0, Balance = 1000 };
                        return Reply(true, "Player initialized", ProfileRow(account));
                    case "updatePlayerData":
                        if (account.Profile == null)
                        {
                            return Reply(false, "Player not initialized");
                        }
                        if (!int.TryParse(form["level"], out int level) || !int.TryParse(form["experience"], out int experience) || !int.TryParse(form["balance"], out int balance))
                        {
                            return Reply(false, "level, experience and balance must be numbers");
                        }
                        account.Profile.Level = level;
                        account.Profile.Experience = experience;
                        account.Profile.Balance = balance;
                        return Reply(true, "Player data updated", ProfileRow(account));
                    default:
                        return Reply(false, "Unknown action: " + action);
                }
            }
        }

        Friendship Between(int a, int b)
        {
            return friendships.FirstOrDefault(f => (f.SenderId == a && f.ReceiverId == b) || (f.SenderId == b && f.ReceiverId == a));
        }

        /// <summary>Adds a pending request from the account to the named one, or returns why not.</summary>
        string SendRequest(Account sender, string receiverUsername)
        {
            Account receiver = ByName(receiverUsername);
            if (receiver == null)
            {
                return "User not found";
            }
            if (receiver.Id == sender.Id)
            {
                return "You cannot send a friend request to yourself";
            }
            Friendship existing = Between(sender.Id, receiver.Id);
            if (existing != null)
            {
                return existing.Status == "accepted" ? "You are already friends" : "A friend request is already pending";
            }
            friendships.Add(new Friendship { Id = nextFriendshipId++, SenderId = sender.Id, ReceiverId = receiver.Id, Status = "pending", CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") });
            return null;
        }

        /// <summary>Accepts or removes a pending request sent to the account, or returns why not.</summary>
        string Answer(Friendship request, Account receiver, bool accept)
        {
            if (request == null || request.ReceiverId != receiver.Id || request.Status != "pending")
            {
                return "Friend request not found";
            }
            if (accept)
            {
                request.Status = "accepted";
            }
            else
            {
                friendships.Remove(request);
            }
            return null;
        }

        static IResult Done(string refusal, string message)
        {
            return Reply(refusal == null, refusal ?? message, new object[0]);
        }

        /// <summary>friend-system.php and friend-request-system.php: the game picks one by the action's name, both take every action.</summary>
        async Task<IResult> Friends(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            string action = form["action"];
            lock (Lock)
            {
                Account me = ByToken(form["token"]);
                if (me == null)
                {
                    return Reply(false, "Invalid token");
                }
                int.TryParse(form["friendshipId"], out int friendshipId);
                switch (action)
                {
                    case "fetchFriends":
                        return Reply(true, "Friends fetched", friendships.Where(f => f.Status == "accepted" && (f.SenderId == me.Id || f.ReceiverId == me.Id))
                            .Select(f => new { f, other = ById(f.SenderId == me.Id ? f.ReceiverId : f.SenderId) })
                            .Select(x => new { friendship_id = x.f.Id, friend_id = x.other.Id, friend_username = x.other.Username, status = x.f.Status }).ToList());
                    case "fetchRequests":
                        return Reply(true, "Requests fetched", friendships.Where(f => f.Status == "pending" && f.ReceiverId == me.Id)
                            .Select(f => new { friendship_id = f.Id, friend_id = f.SenderId, friend_username = ById(f.SenderId).Username, status = f.Status }).ToList());
                    case "sendFriendRequest":
                        return Done(SendRequest(me, form["receiverUsername"]), "Friend request sent");
                    case "acceptRequest":
                        return Done(Answer(friendships.FirstOrDefault(f => f.Id == friendshipId), me, true), "Friend request accepted");
                    case "rejectRequest":
                        return Done(Answer(friendships.FirstOrDefault(f => f.Id == friendshipId), me, false), "Friend request rejected");
                    case "deleteFriend":
                        int.TryParse(form["friendId"], out int friendId);
                        Friendship friendship = Between(me.Id, friendId);
                        if (friendship == null || friendship.Status != "accepted")
                        {
                            return Done("Friend not found", null);
                        }
                        friendships.Remove(friendship);
                        return Done(null, "Friend deleted");
                    default:
                        return Reply(false, "Unknown action: " + action);
                }
            }
        }

        /// <summary>The older panel's endpoint, on the same friendships; accept and reject name the sender.</summary>
        async Task<IResult> OlderFriendRequests(HttpRequest request)
        {
            IFormCollection form = await BackendServer.ReadForm(request);
            string action = form["action"];
            lock (Lock)
            {
                Account me = ByToken(form["token"]);
                if (me == null)
                {
                    return Reply(false, "Invalid token");
                }
                int.TryParse(form["senderId"], out int senderId);
                Friendship fromSender = friendships.FirstOrDefault(f => f.SenderId == senderId && f.ReceiverId == me.Id && f.Status == "pending");
                switch (action)
                {
                    case "fetchFriendRequests":
                        return Reply(true, "Friend requests fetched", friendships.Where(f => f.Status == "pending" && f.ReceiverId == me.Id)
                            .Select(f => new { friend_request_id = f.Id, sender_id = f.SenderId, receiver_id = f.ReceiverId, created_at = f.CreatedAt, status = f.Status, sender_username = ById(f.SenderId).Username }).ToList());
                    case "sendFriendRequest":
                        return Done(SendRequest(me, form["receiverUsername"]), "Friend request sent");
                    case "acceptFriendRequest":
                        return Done(Answer(fromSender, me, true), "Friend request accepted");
                    case "rejectFriendRequest":
                        return Done(Answer(fromSender, me, false), "Friend request rejected");
                    default:
                        return Reply(false, "Unknown action: " + action);
                }
            }
        }
    }
}
