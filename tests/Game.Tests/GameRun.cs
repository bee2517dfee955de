using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>One play session of the game through the host, as the program joins it, with its log kept.</summary>
    public sealed class GameRun : IDisposable
    {
        public readonly Host Host = new Host(paced: false);
        public readonly List<string> Log = new List<string>();
        public readonly StringWriter Output = new StringWriter();
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

        public GameRun(params string[] options) : this(null, options) { }

        /// <summary>A session that keeps the stored data of an earlier one (its data folder).</summary>
        public GameRun(string dataDir, params string[] options)
        {
            if (dataDir != null) DataDir = dataDir;
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
            EngineLoop.Reset();
            Application.logMessageReceived += OnLog;
            Host.Out = Output;
            Host.Boot(options);
        }

        void OnLog(string text, string stack, LogType type) => Log.Add(type == LogType.Log ? text : type + ": " + text);

        public bool Logged(string text) => Log.Any(l => l.Contains(text));

        /// <summary>Runs a host command and returns what it printed.</summary>
        public string Run(string command)
        {
            int start = Output.GetStringBuilder().Length;
            Host.Execute(command);
            return Output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Reset();
        }
    }
}
