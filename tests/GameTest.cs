using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

// The engine and the game keep static state, as they do in one running game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveVio.Tests
{
    /// <summary>
    /// Starts the plug-in in a world as the host example does, in a game folder of its own, and
    /// quits the game when the test ends.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly List<string> Output = new List<string>();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "JalveVio.Tests", Guid.NewGuid().ToString("N"));
        private HostGame _game;

        protected HostGame Game => _game;

        /// <summary>Starts the game; settings written before this are read from the file.</summary>
        protected HostGame Start() => _game = HostGame.Start(Folder, Output.Add);

        protected Player Player => Game.Player;

        protected string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "ValneTo.JalveVio.cfg");

        /// <summary>Writes settings into the config file before the game starts.</summary>
        protected void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        protected ConfigEntry<T> Setting<T>(string section, string key) => Game.Plugin.Config.Bind(section, key, default(T), "");

        protected bool Logged(string text) => Output.Any(line => line.Contains(text));

        protected string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

        protected void Frames(int count) => Game.RunFrames(count);

        protected void Seconds(float seconds) => Game.RunFrames(Mathf.CeilToInt(seconds / HostGame.FrameSeconds));

        public void Dispose()
        {
            _game?.Quit();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
