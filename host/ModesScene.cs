/*
 * Adds game modes on top of the player spawner already in the scene. It reads the player prefab or
 * prefabs from whichever spawner form exists and gives those without the predicted locomotion a
 * ModesPlayer. It then builds the master, the two-team manager, a capture zone per team and the
 * scoreboard. Once each such player spawns, ModesPlayer picks its local or remote MP component.
 */
using System.Collections.Generic;
using System.Linq;
using FenmeVio.UltraGameCore.Addons.GameModes;
using FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch;
using FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch.Objectives.CTF;
using FenmeVio.UltraGameCore.Addons.GameModes.UI;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.Shared;
using Unity.Netcode;
using UnityEngine;
using static GameHost.Build;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The game modes (--mode=deathmatch or --mode=ctf): MPDMMaster with the game type, MPDMTeamManager with
        /// two teams, a CTF capture zone per team and the scoreboard; the players get their MP components.</summary>
        static void Modes()
        {
            var spawner = Object.FindObjectOfType<PlayerSpawner>();
            // With a PlayerSpawner the array holds its single prefab; otherwise it holds the male
            // and female prefabs of the PlayerSpawnerComplex, in that order.
            GameObject[] players = spawner ? new[] { Get<GameObject>(spawner, "playerPrefab") }
                : new[] { "malePlayerPrefab", "femalePlayerPrefab" }.Select(f => Get<GameObject>(Object.FindObjectOfType<PlayerSpawnerComplex>(), f)).ToArray();
            foreach (GameObject player in players.Where(p => p.GetComponent<CharacterLocomotionSAPredicted>() == null)) player.AddComponent<ModesPlayer>();
            GameObject master = Obj("ModesMaster");
            master.AddComponent<NetworkObject>();
            Add<MPDMMaster>(master, ("m_GameType", Option("--mode=ctf") ? GameType.CTF : GameType.DeathMatch));
            // Red takes players[0] and Blue players[^1]. With one prefab both teams use the same
            // one; with two, Red gets the male and Blue the female.
            Add<MPDMTeamManager>(Obj("TeamManager"), ("Teams", new List<MPTeam>
            {
                new MPTeam("Red", 0, 0, Color.red, players[0], 0),
                new MPTeam("Blue", 1, 1, Color.blue, players[^1], 1),
            }));
            // Team ids 0 and 1 match the MPTeam entries above, and the two zones mirror each other
            // at x = -30 and x = 30.
            foreach (var (name, team, at) in new[] { ("CaptureZoneRed", 0, new Vector3(-30, 0, 30)), ("CaptureZoneBlue", 1, new Vector3(30, 0, 30)) })
            {
                GameObject zone = GameObject.CreatePrimitive(PrimitiveType.Cube);
                zone.name = name;
                zone.transform.position = at;
                Add<MPDMCaptureZoneCTF>(zone, ("m_TeamId", team));
            }
            Transform canvas = Obj("ScoreBoardCanvas").transform;
            GameObject panel = Obj("ScoreBoard", canvas);
            Add<MPScoreBoard>(canvas.gameObject, ("m_Panel", panel), ("m_Text", Text(panel.transform, "Scores")));
        }
    }

    /// <summary>Gives the other spawner form's placeholder player, once spawned, MPLocalPlayer on its owner and MPRemotePlayer elsewhere, as the character's locomotion does.</summary>
    public class ModesPlayer : NetworkBehaviour
    {
        public override void OnNetworkSpawn()
        {
            if (IsOwner) gameObject.AddComponent<MPLocalPlayer>();
            else gameObject.AddComponent<MPRemotePlayer>();
        }
    }
}
