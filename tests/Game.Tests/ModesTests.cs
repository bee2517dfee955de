/*
 * Checks the game-mode layer: the deathmatch master's control of the scoreboard, team setup and
 * scoring, capture-zone colours per mode, and network serialization of Hashtable. The session
 * tests start a hosted Online game with a --mode option through OnlineTests.Start. They read the
 * scoreboard with the host's show command, and Board strips carriage returns so the expected
 * strings hold on every platform. The Hashtable test needs no session and round-trips a table
 * through a FastBufferWriter and reader.
 */
using FenmeVio.UltraGameCore.Addons.GameModes;
using FenmeVio.UltraGameCore.Addons.GameModes.DeathMatch;
using FenmeVio.UltraGameCore.Addons.GameModes.Master;
using FenmeVio.UltraGameCore.Addons.GameModes.UI;
using FenmeVio.UltraGameCore.CharacterController.Character;
using FenmeVio.UltraGameCore.Shared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Game.Tests.OnlineTests;

namespace Game.Tests
{
    public class ModesTests
    {
        static string Board(GameRun run) => run.Run("show ScoreBoardCanvas").Replace("\r", "");

        [Fact]
        public void TheDeathmatchMasterUsesTheScoreboardAndAFreezeShowsIt()
        {
            using var run = Start("StartHostGame", "--mode=deathmatch");
            Assert.True(MPScoreBoard.UseScoreBoard);
            // The board is empty until a freeze shows it.
            Assert.Equal("", Board(run));
            run.Run("call ModesMaster MPDMMaster.ReceiveFreezeRpc");
            Assert.Equal("Scores: Red: 0\n  Player 0: 0\nBlue: 0\n\n", Board(run));
            run.Run("call ModesMaster MPDMMaster.ReceiveUnFreezeRpc");
            Assert.Equal("", Board(run));
            // Disabling the master turns UseScoreBoard off, and a later freeze shows nothing.
            run.Run("call ModesMaster MPDMMaster.set_enabled false");
            Assert.False(MPScoreBoard.UseScoreBoard);
            run.Run("call ModesMaster MPDMMaster.ReceiveFreezeRpc");
            Assert.Equal("", Board(run));
        }

        [Fact]
        public void TeamsBecomeDeathmatchTeamsScoredByExtraAndPlayerScores()
        {
            using var run = Start("StartHostGame", "--mode=deathmatch");
            var teams = MPTeamManager.Instance.Teams;
            var red = Assert.IsType<MPDMTeam>(teams[0]);
            // Name, grouping, objective grouping, colour and model index are compared as one
            // tuple.
            Assert.Equal(("Red", 0, 0, Color.red, 0), (red.Name, red.Grouping, red.ObjectiveGrouping, red.Color, red.ModelIndex));
            Assert.Equal(("Blue", 1, 1, Color.blue, 1), (teams[1].Name, teams[1].Grouping, teams[1].ObjectiveGrouping, teams[1].Color, teams[1].ModelIndex));
            Assert.Equal("Player", red.CharacterPrefab.name);
            run.Run("connect");
            Player(1).GetComponent<MPPlayerStats>().Set("Score", 4);
            run.Run("call Player(Clone) MPPlayerStats.Set Score 3");
            run.Run("call TeamManager MPDMTeamManager.AddExtraScore Teams[0] 5");
            run.Run("call TeamManager MPDMTeamManager.AddExtraScore Teams[1] 2");
            // A team's score is its extra score plus its players' scores: Red 5 + 3 = 8, Blue 2 +
            // 4 = 6.
            Assert.Equal((8, 6), (red.Score, ((MPDMTeam)teams[1]).Score));
            run.Run("call ModesMaster MPDMMaster.ReceiveFreezeRpc");
            Assert.Equal("Scores: Red: 8\n  Player 0: 3\nBlue: 6\n  Player 1: 4\n\n", Board(run));
            run.Run("call Player(Clone) MPPlayerStats.Set Score 7");
            // Raising Player 0 to 7 shows Red as 5 + 7 = 12 on the next read, without another
            // freeze.
            Assert.Equal("Scores: Red: 12\n  Player 0: 7\nBlue: 6\n  Player 1: 4\n\n", Board(run));
        }

        [Fact]
        public void CaptureZonesTakeTheirTeamsColourInCtfAndGoInDeathmatch()
        {
            using (var run = Start("StartHostGame", "--mode=ctf"))
            {
                Assert.Equal(GameType.CTF, MPMaster.Instance.CurrentGameType);
                // The zone materials print as JSON, red and blue each at alpha 0.15.
                Assert.Contains("\"color\":{\"r\":1.0,\"g\":0.0,\"b\":0.0,\"a\":0.15}", run.Run("call CaptureZoneRed MeshRenderer.get_sharedMaterial"));
                Assert.Contains("\"color\":{\"r\":0.0,\"g\":0.0,\"b\":1.0,\"a\":0.15}", run.Run("call CaptureZoneBlue MeshRenderer.get_sharedMaterial"));
            }
            using (var run = Start("StartHostGame", "--mode=deathmatch"))
            {
                // In deathmatch no object with "CaptureZone" in its name is listed.
                Assert.DoesNotContain("CaptureZone", run.Run("show"));
            }
        }

        [Fact]
        public void AHashtableOfEachSupportedTypeReadsBackEqualAndOthersAsNull()
        {
            var nested = new Hashtable { ["inner"] = 2.5 };
            // The keys and values cover the types the writer handles, plus a nested table, a long
            // value, and a bool key of no supported type.
            var table = new Hashtable
            {
                [(object)1] = 2, ["float"] = 1.5f, ["string"] = "text", ["vector"] = new Vector3(1, 2, 3),
                ["rotation"] = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f), [(byte)7] = (byte)200, [5UL] = ulong.MaxValue,
                [6U] = 42U, [2.5] = 0.25, ["table"] = nested, ["long"] = 9L, [true] = "key of no supported type",
            };
            var writer = new FastBufferWriter(1024, Allocator.Temp);
            writer.WriteValueSafe(table);
            new FastBufferReader(writer, Allocator.Temp).ReadValueSafe(out Hashtable read);
            // The expected table drops the bool-keyed entry and has the long value as null,
            // matching what the reader produced.
            table.Remove(true);
            table["long"] = null;
            Assert.Equal(table, read);
            // The byte key comes back as the shared boxed instance from GetBoxedByte, the same
            // object and not just an equal one.
            Assert.Same(Hashtable.GetBoxedByte(7), Assert.Single(read.Keys, k => k is byte));
        }
    }
}
