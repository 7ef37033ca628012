using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NullscapeOperator;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>One test for each job in the plugin's job list, run as the host runs the plugin.</summary>
    public class JobTests
    {
        [Fact]
        public void StartUpBindsSettingsAndLoadsImagesAndSounds()
        {
            using Game game = new Game(config: "[Visuals]\n# a comment\nScreenHeightFraction = 0.3\n\n[Audio]\nVolume = 0.5\n");
            // The line is already in the log before any frame has run, so the plugin reports the
            // scene that is active when it is added.
            Assert.Contains("Scene: Level 0-1 / Operator spawn scheduled in ", game.Log);
            Assert.True(game.RunUntilSpawn());
            // The [Visuals] section is read with the comment and blank lines skipped, giving a
            // height of 0.3 × 1080 = 324 px, checked to three decimals.
            Assert.Equal(0.3f * Screen.height, GUI.lastRect.height, 3);
            Assert.Equal(0.5f, game.Sounds.Single().volume);
            Assert.DoesNotContain("[Warning:", game.Log);
            Assert.DoesNotContain("[Error:", game.Log);
        }

        [Fact]
        public void SceneChangeLogsLabelAndDelayOnce()
        {
            using Game game = new Game();
            // Twenty loads 0.1 s apart must add exactly twenty schedule lines, one for each load,
            // with none doubled; each delay must fall between 1 and 120 s.
            game.Run(1f);
            for (int index = 0; index < 20; index++)
            {
                SceneManager.LoadScene("custom_scene");
                game.Run(0.1f);
            }
            MatchCollection schedules = Regex.Matches(game.Log, @"Scene: (.+) / Operator spawn scheduled in (\d+) seconds of active gameplay\.");
            Assert.Equal(new[] { "Level 0-1" }.Concat(Enumerable.Repeat("custom_scene", 20)), schedules.Select(match => match.Groups[1].Value));
            Assert.All(schedules, match => Assert.InRange(int.Parse(match.Groups[2].Value), 1, 120));
        }

        /// <summary>
        /// Each row gives a scene name, a settings file and whether a spawn is expected within
        /// RunUntilSpawn's 130 s; the two rows that share a scene differ only in
        /// IncludeSecretAndPrimeLevels, and Enabled = false blocks even the default scene.
        /// </summary>
        [Theory]
        [InlineData("b3e7f2f8052488a45b35549efb98d902", "", false)]
        [InlineData("07ce7b4b6ce10f98141983833aad67c5", "[General]\nIncludeSecretAndPrimeLevels = false", false)]
        [InlineData("07ce7b4b6ce10f98141983833aad67c5", "[General]\nIncludeSecretAndPrimeLevels = true", true)]
        [InlineData("0123456789abcdef0123456789ABCDEF", "", true)]
        [InlineData(Game.Level, "[General]\nEnabled = false", false)]
        public void OnlyLevelsSpawn(string scene, string config, bool spawns)
        {
            using Game game = new Game(scene, config);
            Assert.Equal(spawns, game.RunUntilSpawn());
        }

        [Fact]
        public void SpawnsOnceThePlayerHasPlayedTheDelay()
        {
            using Game game = new Game(addPlayer: false);
            // With no player present for 125 s nothing spawns, so the delay counts only the time
            // during which the player exists.
            game.Run(125f);
            Assert.DoesNotContain("spawned", game.Log);
            game.AddPlayer<NewMovement>();
            int delay = int.Parse(Regex.Match(game.Log, @"scheduled in (\d+) seconds").Groups[1].Value);
            float start = Time.unscaledTime;
            Assert.True(game.RunUntilSpawn());
            // A delay of 40 s, for example, is accepted from 39.4 s to 41.6 s after the player is
            // added.
            Assert.InRange(Time.unscaledTime - start, delay - 0.6f, delay + 1.6f);
            Assert.Contains("Operator apparition spawned on Level 0-1", game.Log);
            Assert.Equal("spawn", game.Sounds.Single().clip.name);
        }

        [Fact]
        public void LettingGoMakesItLeave()
        {
            using Game game = new Game();
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            Texture2D intro = GUI.lastTexture;
            game.Run(2f);
            // After the key has been held for 2 s, the last sound started must be the looping
            // waiting clip.
            AudioSource loop = game.Sounds.Last();
            Assert.True(loop.loop && loop.isPlaying && loop.clip.name == "waiting");
            Input.anyKey = false;
            // 0.15 s is nine frames, within which the vanish sound must start and the loop must
            // stop.
            Assert.True(game.RunUntil(() => game.Played("vanish"), 0.15f));
            Assert.False(loop.isPlaying);
            List<float> alphas = new List<float>();
            // After release, the spawn image keeps being drawn with an alpha that never rises, for
            // 30 to 34 frames (about 0.5 to 0.57 s), until nothing is drawn; by then the loop's
            // source compares equal to null and no damage was dealt.
            game.RunUntil(() =>
            {
                if (GUI.lastTexture == null)
                    return true;
                Assert.Same(intro, GUI.lastTexture);
                alphas.Add(GUI.lastColor.a);
                return false;
            }, 1f);
            Assert.InRange(alphas.Count, 30, 34);
            Assert.Equal(alphas.OrderByDescending(alpha => alpha), alphas);
            Assert.True(alphas.Last() < 0.1f);
            Assert.True(loop == null);
            Assert.Equal(100, game.Hp);
        }

        [Fact]
        public void HoldingOnGetsThePlayerKilled()
        {
            using Game game = new Game();
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            // The kill sound comes within 7 s while hp is still 100, and the damage follows within
            // the next 12 frames.
            Assert.True(game.RunUntil(() => game.Played("kill"), 7f));
            Assert.Equal(100, game.Hp);
            game.Run(0.2f);
            Assert.True(game.Hp <= 0);
            Assert.False(game.Played("vanish"));
            Assert.Null(GUI.lastTexture);
        }

        [Fact]
        public void DrawsEachPhaseImageOnTheLeft()
        {
            using Game game = new Game();
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            List<float> aspects = new List<float>();
            // On every frame the image must be 0.52 × 1080 = 561.6 px high, with its center x
            // between 307.2 and 460.8 px of the 1920 px width, and tilted at most 7.5 degrees.
            game.RunUntil(() =>
            {
                if (GUI.lastTexture == null)
                    return true;
                float aspect = GUI.lastRect.width / GUI.lastRect.height;
                // An aspect is recorded only when it changes by more than 1e-4, so each run of
                // frames showing the same image adds one entry, in the order the images appear.
                if (aspects.Count == 0 || Math.Abs(aspects.Last() - aspect) > 1e-4f)
                    aspects.Add(aspect);
                Assert.Equal(0.52f * Screen.height, GUI.lastRect.height, 3);
                Assert.InRange(GUI.lastRect.center.x, 0.16f * Screen.width, 0.24f * Screen.width);
                Assert.InRange(Game.Tilt, 0, 7.5001);
                return false;
            }, 8f);
            // Each image file is told apart by its width to height ratio, read from the PNG header.
            float[] expected = new[] { "idle", "waiting", "danger", "killing" }.Select(name =>
            {
                byte[] png = File.ReadAllBytes(Path.Combine(Game.Assets, name + ".png"));
                // In a PNG file the 8-byte signature and the IHDR chunk's length and type come
                // first, so the big-endian width is at offset 16 and the height at offset 20.
                return (float)BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) / BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
            }).ToArray();
            Assert.Equal(expected, aspects, (a, b) => Math.Abs(a - b) < 1e-4f);
        }

        [Fact]
        public void SoundsTakeTheClampedVolumeAndOutliveTheScene()
        {
            using Game game = new Game(config: "[Audio]\nVolume = 3");
            UnityEngine.Object.DontDestroyOnLoad(game.Player.gameObject);
            Assert.True(game.RunUntilSpawn());
            AudioSource spawn = game.Sounds.Single();
            Assert.Equal(1f, spawn.volume);
            SceneManager.LoadScene(Game.Level);
            // The spawn sound survives the scene load and is still there 0.7 s later, but is gone
            // 0.1 s after that.
            game.Run(0.7f);
            Assert.True(spawn != null);
            game.Run(0.1f);
            Assert.True(spawn == null);
        }

        [Fact]
        public void DestroyingThePluginReleasesWhatItMade()
        {
            using Game game = new Game();
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            game.Run(1f);
            Texture2D image = GUI.lastTexture;
            AudioSource loop = game.Sounds.Last();
            AudioClip clip = loop.clip;
            UnityEngine.Object.Destroy(game.Manager);
            game.Frames(1);
            Assert.True(image == null && clip == null && loop == null);
            SceneManager.LoadScene(Game.Level);
            // A scene load after the plugin is destroyed logs no new schedule line, so the count
            // stays at the single line from start-up.
            Assert.Equal(1, game.Count("Scene: "));
        }
    }
}
