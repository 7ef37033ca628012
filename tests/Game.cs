using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using NullscapeOperator;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-in engine's state is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the host's part as example/ does: writes the user's settings file, loads a scene, adds
    /// the plugin to a kept object as BepInEx does, adds the player, and runs frames.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        internal const string Level = "eb57c9574cb2e624799753de0f8ffcad";
        internal const float Frame = 1f / 60f;

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// A new folder for each Game, so a test never reads the settings file that another test
        /// wrote.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nullscape-" + Guid.NewGuid().ToString("N"));
        private readonly string oldFolder = Directory.GetCurrentDirectory();
        internal readonly List<AudioSource> Sounds = new List<AudioSource>();
        internal readonly GameObject Manager;
        internal readonly Plugin Plugin;
        /// <summary>
        /// Not readonly, because AddPlayer can set it after construction, as the test that adds the
        /// player late does.
        /// </summary>
        internal Component Player;

        internal Game(string scene = Level, string config = "", bool addPlayer = true)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The file is written under the absolute folder path, and then the working directory
            // is switched to that folder, so the relative BepInEx/config path that the plugin base
            // reads in its constructor finds it; an empty config string yields an empty file, so
            // every setting keeps its default.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", typeof(Plugin).GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), config);
            Directory.SetCurrentDirectory(folder);
            // Redirected before the plugin is added, so its lines from Awake onward land in Log.
            Console.SetOut(log);
            AudioSource.played += Sounds.Add;
            Time.timeScale = 1f;
            Input.anyKey = false;
            Input.SetAxisRaw("Horizontal", 0f);
            // Loaded before the manager is created, and the manager is marked kept, so this load
            // and any later one leave the plugin alive.
            SceneManager.LoadScene(scene);
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            Plugin = Manager.AddComponent<Plugin>();
            if (addPlayer)
                AddPlayer<NewMovement>();
        }

        internal string Log
        {
            get { return log.ToString(); }
        }

        internal int Hp
        {
            // Read by reflection, because Player is stored only as a Component of whatever type
            // AddPlayer was given.
            get { return (int)Player.GetType().GetField("hp").GetValue(Player); }
        }

        /// <summary>The plugin's images folder, beside its DLL.</summary>
        internal static string Assets
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets"); }
        }

        /// <summary>The size of the last drawn image's tilt, in degrees.</summary>
        internal static double Tilt
        {
            // Atan2(m10, m00) recovers the rotation angle; a matrix turned by 5 degrees has m10 =
            // sin 5° and m00 = cos 5°, which gives 5, and the absolute value counts a tilt in
            // either direction the same.
            get { return Math.Abs(Math.Atan2(GUI.lastMatrix.m10, GUI.lastMatrix.m00) * 180 / Math.PI); }
        }

        internal T AddPlayer<T>() where T : Component, new()
        {
            T player = new GameObject("Player").AddComponent<T>();
            Player = player;
            return player;
        }

        internal int Count(string text)
        {
            // The number of parts minus one is the count of non-overlapping matches: "a x b x"
            // split on "x" gives three parts, so two.
            return Log.Split(text).Length - 1;
        }

        internal bool Played(string clipName)
        {
            return Sounds.Any(source => source.clip.name == clipName);
        }

        internal void Frames(int count, float delta = Frame)
        {
            for (int index = 0; index < count; index++)
                EngineLoop.RunFrame(delta);
        }

        internal void Run(float seconds)
        {
            // Rounded up, so the run covers at least the given time; 1 s gives 60 frames.
            Frames((int)Math.Ceiling(seconds / Frame));
        }

        internal bool RunUntil(Func<bool> condition, float seconds = 130f, float delta = Frame)
        {
            // The condition is checked after each frame and before the next one, so it still sees
            // that frame's GUI draw, which the next frame clears.
            for (float time = 0f; time < seconds; time += delta)
            {
                EngineLoop.RunFrame(delta);
                if (condition())
                    return true;
            }
            return false;
        }

        internal bool RunUntilSpawn(float delta = Frame)
        {
            // Counted first, so that only a spawn logged after this call ends the wait.
            int before = Count("Operator apparition spawned on ");
            return RunUntil(() => Count("Operator apparition spawned on ") > before, 130f, delta);
        }

        public void Dispose()
        {
            // Destroy only queues the objects; the frame below carries the destroys out, and the
            // plugin's OnDestroy runs while Console is still captured and the folder still exists.
            UnityEngine.Object.Destroy(Manager);
            // A player that was already destroyed, for instance by a scene load, compares equal to
            // null here and is skipped.
            if (Player != null)
                UnityEngine.Object.Destroy(Player.gameObject);
            EngineLoop.RunFrame(Frame);
            AudioSource.played -= Sounds.Add;
            Console.SetOut(console);
            Directory.SetCurrentDirectory(oldFolder);
            Directory.Delete(folder, true);
        }
    }
}
