using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BackendStandIn;
using GameHost;
using Microsoft.AspNetCore.Builder;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class OnlineTests
    {
        /// <summary>Reaches "Main Menu", clicks a network button and lets the "Online" scene load.</summary>
        internal static GameRun Start(string button, params string[] options)
        {
            // The options are passed on to GameRun, which boots the host with them, e.g.
            // "--mode=deathmatch" or "--spawner=complex".
            var run = new GameRun(options);
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Host.Wait(0.1f);
            run.Run("click MainMenuCanvas/NetworkButtons/" + button);
            // 0.2 s after the button is enough for Online to load and the network role to start.
            run.Host.Wait(0.2f);
            return run;
        }

        /// <summary>
        /// The dictionary indexer throws for a client ID that is not connected.
        /// </summary>
        internal static NetworkObject Player(ulong clientId) => NetworkManager.Singleton.ConnectedClients[clientId].PlayerObject;

        /// <summary>
        /// Only non-public instance methods are looked up; a name not found gives null, and the
        /// Invoke call then throws.
        /// </summary>
        internal static void Rpc(object target, string method, params object[] args)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>The backend stand-in on a free loopback port, with WEB_BASE_URL pointing at it.</summary>
        static WebApplication Backend(params string[] settings)
        {
            // Port 0 makes the OS choose a free port, and the probe stops right away so the server
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The extra settings follow the URL as command-line configuration, e.g.
            // "--GameServer:Port=7790".
            WebApplication app = BackendServer.Build(new[] { "--urls", url }.Concat(settings).ToArray());
            app.StartAsync().Wait();
            // The variable is set only once the server is listening, so the game never sees a URL
            // with nothing behind it.
            Environment.SetEnvironmentVariable("WEB_BASE_URL", url);
            return app;
        }

        static void Stop(WebApplication app)
        {
            Environment.SetEnvironmentVariable("WEB_BASE_URL", null);
            app.StopAsync().Wait();
        }

        [Fact]
        public void HostingLoadsOnlineWithTheHostsPlayerAndTheGarageCars()
        {
            using var run = Start("StartHostGame");
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.Equal("Online", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.True(Player(0).IsSpawned);
            // The host's player spawns within 0.3 units of (0, 0, 5).
            Assert.True(Vector3.Distance(new Vector3(0, 0, 5), Player(0).transform.position) < 0.3f);
            Transform garage = GameObject.Find("GarageCarSpawner").transform;
            var cars = garage.GetComponentsInChildren<NetworkObject>().Where(n => n.name == "GarageCar(Clone)").ToList();
            // Two cars sit at x 20 with z 0 and z 6, in child order.
            Assert.Equal(new[] { new Vector3(20, 0, 0), new Vector3(20, 0, 6) }, cars.Select(c => c.transform.position));
            Assert.All(cars, c => Assert.True(c.IsSpawned));
            // The host's own connect callback, arriving after the spawner has subscribed, spawns no second player.
            Rpc(UnityEngine.Object.FindObjectOfType<PlayerSpawner>(), "HandleClientConnected", 0UL);
            Assert.Single(NetworkManager.Singleton.SpawnManager.SpawnedObjectsList, n => n.IsPlayerObject);
        }

        [Fact]
        public void OnlineLoadedBeforeNetworkingStartsLeavesTheGarageToTheServer()
        {
            using var run = new GameRun();
            run.Run("click LoginCanvas/SceneButtons/LoadMainMenu");
            run.Host.Wait(0.1f);
            // Loading Online directly, with no network started, keeps GarageCarSpawner in the
            // scene but never logs its Awake.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Online");
            run.Host.Wait(0.2f);
            Assert.NotNull(GameObject.Find("GarageCarSpawner"));
            Assert.False(run.Logged("GarageCarSpawner.Awake"));
        }

        [Fact]
        public void ServingHasNoOwnPlayerUntilAClientConnects()
        {
            using var run = Start("StartServerGame");
            // A dedicated server has no local client, so no player exists until a client connects.
            Assert.True(NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsClient);
            Assert.Null(GameObject.Find("Player(Clone)"));
            Assert.Contains("Client 1 connected", run.Run("connect"));
            Assert.True(run.Logged("Player spawned for client 1 at (0.00, 0.00, 5.00)"));
        }

        [Fact]
        public void JoiningTakesTheListedAddressAndStartsTheClient()
        {
            WebApplication backend = Backend("--GameServer:Ip=127.0.0.5", "--GameServer:Port=7790");
            try
            {
                using var run = Start("StartClientGame");
                Assert.True(run.Host.RunUntil(() => NetworkManager.Singleton.IsListening));
                var data = NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData;
                Assert.Equal(("127.0.0.5", (ushort)7790), (data.Address, data.Port));
                Assert.True(NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer);
            }
            finally { Stop(backend); }
        }

        /// <summary>
        /// An empty IP or a port of 0 each count as invalid server details, so the client never
        /// starts.
        /// </summary>
        [Theory]
        [InlineData("--GameServer:Ip=", "--GameServer:Port=7790")]
        [InlineData("--GameServer:Ip=127.0.0.5", "--GameServer:Port=0")]
        public void AServerListWithoutIpOrPortStartsNothing(string ip, string port)
        {
            WebApplication backend = Backend(ip, port);
            try
            {
                using var run = Start("StartClientGame");
                Assert.True(run.Host.RunUntil(() => run.Logged("Error: Invalid server details received.")));
                Assert.False(NetworkManager.Singleton.IsListening);
            }
            finally { Stop(backend); }
        }

        [Fact]
        public void PlayersComeAndGo()
        {
            using var run = Start("StartHostGame");
            run.Run("connect");
            run.Run("connect");
            // The host plus two clients gives three player objects.
            Assert.Equal(3, NetworkManager.Singleton.ConnectedClients.Values.Count(c => c.PlayerObject != null));
            run.Run("disconnect 1");
            Assert.True(run.Logged("Client 1 disconnected."));
            Assert.True(run.Logged("Current network objects in scene: "));
            // After the disconnect, the remaining network objects are logged one by one.
            Assert.True(run.Logged("Network Object: Player(Clone), IsSpawned: True"));
            Assert.False(NetworkManager.Singleton.ConnectedClients.ContainsKey(1));
        }

        [Fact]
        public void EachClientGetsTheMaleModelAndItsOwnToggleSwapsItWhereItStood()
        {
            using var run = Start("StartHostGame", "--spawner=complex");
            run.Run("connect");
            // With the complex spawner every client starts as the male model.
            Assert.Equal("MalePlayer(Clone)", Player(0).name);
            Assert.Equal("MalePlayer(Clone)", Player(1).name);
            Player(0).transform.position = new Vector3(3, 0, 4);
            NetworkObject before = Player(0);
            // The toggle replaces only the host's player with the female model at the position set
            // just before, within 0.2 units, and destroys the old object.
            run.Run("click OnlineCanvas/TogglePrefab");
            Assert.Equal("FemalePlayer(Clone)", Player(0).name);
            Assert.True(Vector3.Distance(new Vector3(3, 0, 4), Player(0).transform.position) < 0.2f);
            Assert.True(before == null);
            Assert.Equal("MalePlayer(Clone)", Player(1).name);
            run.Run("connect");
            Assert.Equal("MalePlayer(Clone)", Player(2).name);
            // The server RPC sent as client 1 swaps that client's model alone, and client 2 stays
            // male.
            Rpc(UnityEngine.Object.FindObjectOfType<PlayerSpawnerComplex>(), "RequestPrefabChangeServerRpc", new ServerRpcParams { Receive = { SenderClientId = 1 } });
            Assert.Equal(("FemalePlayer(Clone)", "FemalePlayer(Clone)", "MalePlayer(Clone)"), (Player(0).name, Player(1).name, Player(2).name));
        }

        [Fact]
        public void TheVerticalAxisWalksTheCharacterForwardOfTheCamera()
        {
            using var run = Start("StartHostGame", "--spawner=complex");
            Vector3 start = Player(0).transform.position;
            // Half a second of full Vertical input moves the player 2.4 to 2.8 units along +x with
            // no z drift and turns it to face +x, the camera's forward here.
            run.Run("axis Vertical 1");
            run.Host.Wait(0.5f);
            Vector3 moved = Player(0).transform.position - start;
            Assert.InRange(moved.x, 2.4f, 2.8f);
            Assert.InRange(Mathf.Abs(moved.z), 0f, 0.01f);
            Assert.True(Vector3.Angle(Player(0).transform.forward, Vector3.right) < 1f);
        }

        [Fact]
        public void TheServerAcceptsAMoveWithinItsLimitAndSpeedAndKeepsItsOwnPoseBeyondThem()
        {
            using var run = Start("StartHostGame", "--spawner=complex");
            run.Run("connect");
            var controller = Player(1).GetComponent<NetworkCharacterControllerWithReconciliation>();
            Vector3 start = controller.transform.position, step = new Vector3(0.4f, 0, 0);
            // A 0.4-unit step is accepted, while a 3-unit jump is rejected with a correction log
            // and the server keeps its own pose.
            Rpc(controller, "SubmitMovementToServerRpc", start + step, Quaternion.identity);
            Assert.Equal(start + step, controller.transform.position);
            Rpc(controller, "SubmitMovementToServerRpc", start + new Vector3(3, 0, 0), Quaternion.identity);
            Assert.True(run.Logged("Warning: Invalid client state detected. Correcting..."));
            Assert.Equal(start + step, controller.transform.position);
            // Another 0.4 step straight away is refused as too fast, and the same step passes once
            // 0.1 s has gone by.
            Rpc(controller, "SubmitMovementToServerRpc", start + 2 * step, Quaternion.identity);
            Assert.Equal(start + step, controller.transform.position);
            run.Host.Wait(0.1f);
            Rpc(controller, "SubmitMovementToServerRpc", start + 2 * step, Quaternion.identity);
            Assert.Equal(start + 2 * step, controller.transform.position);
        }

        [Fact]
        public void ANonOwnersCopyEasesTowardTheReplicatedPose()
        {
            using var run = Start("StartServerGame");
            run.Run("connect");
            Transform copy = Player(1).transform;
            var smooth = copy.GetComponent<SmoothAnticipationTransform>();
            Vector3 from = copy.position, to = from + new Vector3(0, 0, 6);
            PlayerTests.Report(1, to);
            // The copy's private target follows the reported pose within one second.
            Assert.True(run.Host.RunUntil(() => Build.Get<Vector3>(smooth, "targetPosition") == to, 1f));
            PlayerTests.Report(1, from);
            run.Host.Frame();
            // Exact equality pins the easing to Lerp with factor 10 times the frame time for one
            // frame after the pose is reported back.
            Assert.True(Vector3.Lerp(from, to, 10f * Host.FrameTime) == copy.position);
        }
    }
}
