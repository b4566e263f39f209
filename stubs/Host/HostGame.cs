// The host example's start (no such class in BepInEx or the game): does what BepInEx and the game
// do to run the plug-in, and no more. BepInEx adds each plug-in in BepInEx/plugins as a component
// of its manager object; the game loads a world (the scene _GameMain with the vanilla prefabs),
// spawns the local player and runs frames; the console runs typed lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class HostGame
    {
        public const float FrameSeconds = 0.1f;

        private readonly Action<string> _output;
        private Listener _listener;
        private int _shownLines;
        private int _shownMessages;

        public BaseUnityPlugin Plugin { get; private set; }
        public GameObject World { get; private set; }
        public Player Player { get; private set; }

        private HostGame(Action<string> output)
        {
            _output = output;
        }

        /// <summary>
        /// Loads the plug-in with its config at BepInEx/config under the game folder, loads a
        /// world and spawns the local player.
        /// </summary>
        public static HostGame Start(string gameFolder, Action<string> output)
        {
            var game = new HostGame(output);
            Paths.GameRootPath = gameFolder;
            game._listener = new Listener(output);
            BepInEx.Logging.Logger.Listeners.Add(game._listener);
            game.LoadPlugins();
            game.LoadWorld();
            game.Player = Game.instance.SpawnPlayer(Vector3.zero);
            game.RunFrames(1);
            return game;
        }

        /// <summary>As BepInEx's chainloader: every plug-in class of the plug-in assembly.</summary>
        private void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Assembly assembly = Assembly.Load("JalveVio");
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                Plugin = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }

        /// <summary>
        /// The world's scene comes up with the network prefabs in ZNetScene and the items,
        /// recipes and status effects in ObjectDB, then wakes.
        /// </summary>
        private void LoadWorld()
        {
            new ZRoutedRpc(true);
            var loading = new GameObject("Loading");
            loading.SetActive(false);
            World = Object.Instantiate(VanillaPrefabs.Get("_GameMain"), loading.transform, false);
            World.name = "_GameMain";
            World.GetComponent<ZNetScene>().m_prefabs = VanillaPrefabs.Prefabs.Where(p => p.GetComponent<ZNetView>() != null).ToList();
            ObjectDB db = World.GetComponent<ObjectDB>();
            db.m_items = VanillaPrefabs.Items.Where(p => p.GetComponent<ZNetView>() != null).ToList();
            db.m_recipes = VanillaPrefabs.Recipes.ToList();
            db.m_StatusEffects = VanillaPrefabs.StatusEffects.ToList();
            World.transform.SetParent(null, false);
            Object.Destroy(loading);
        }

        /// <summary>Quits to the main menu and closes the game: the world goes, then the plug-in.</summary>
        public void Quit()
        {
            Engine.UnloadScene();
            Object.DestroyImmediate(Plugin.gameObject);
            BepInEx.Logging.Logger.Listeners.Remove(_listener);
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame(FrameSeconds);
                ShowNew();
            }
        }

        /// <summary>Runs a line typed into the console, then a second of game time.</summary>
        public void Type(string line)
        {
            global::Console.instance.TryRunCommand(line);
            ShowNew();
            RunFrames((int)(1f / FrameSeconds));
        }

        /// <summary>Prints what the console and the player's messages show that is new.</summary>
        private void ShowNew()
        {
            List<string> lines = global::Console.instance.m_chatBuffer;
            for (; _shownLines < lines.Count; _shownLines++)
            {
                _output(lines[_shownLines]);
            }
            List<string> messages = MessageHud.instance.m_messages;
            for (; _shownMessages < messages.Count; _shownMessages++)
            {
                _output("[Message] " + messages[_shownMessages]);
            }
        }

        private sealed class Listener : ILogListener
        {
            private readonly Action<string> _output;

            public Listener(Action<string> output)
            {
                _output = output;
            }

            public void LogEvent(object sender, LogEventArgs eventArgs) => _output(eventArgs.ToString());
        }
    }
}
