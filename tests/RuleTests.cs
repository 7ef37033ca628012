/*
 * Tests that drive a simulated game frame by frame and check the operator's rules and error paths.
 * Each test builds its own Game in a using block so it is disposed at the end. The tests set
 * static Unity state directly (Input.anyKey, axes, Time.timeScale, GUI matrix, color and depth),
 * then advance time with Run, Frames or RunUntil. They judge the outcome from the game's log, the
 * sounds played, the player's hp and the last texture GUI drew.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using NullscapeOperator;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths that the jobs rest on, related cases grouped.</summary>
    public class RuleTests
    {
        [Fact]
        public void EncountersStayOffWhenAnImageIsMissing()
        {
            // The image is renamed rather than deleted, and the finally block moves it back so
            // later tests still find it.
            string image = Path.Combine(Game.Assets, "danger.png");
            File.Move(image, image + ".away");
            try
            {
                using Game game = new Game();
                Assert.Contains("[Error:Nullscape Operator] Could not load Operator textures", game.Log);
                // After the texture error is logged, no spawn may happen.
                Assert.False(game.RunUntilSpawn());
            }
            finally
            {
                File.Move(image + ".away", image);
            }
        }

        /// <summary>
        /// The two rounds show which formats are accepted: mono 16-bit PCM from 8000 Hz to 96000
        /// Hz. Stereo, 8-bit, 7999 Hz, 96001 Hz and truncated files are disabled individually,
        /// while other sounds still load.
        /// </summary>
        [Fact]
        public void BadWavFilesTurnOffOnlyTheirOwnSound()
        {
            // The game's folder is the current directory, removed when the game is disposed.
            using Game game = new Game(addPlayer: false);
            string folder = Directory.GetCurrentDirectory();
            File.WriteAllBytes(Path.Combine(folder, "spawn.wav"), Wav(1, 16, 8000, 8000));
            File.WriteAllBytes(Path.Combine(folder, "waiting.wav"), Wav(2, 16, 22050, 400));
            File.WriteAllBytes(Path.Combine(folder, "vanish.wav"), Wav(1, 8, 22050, 400));
            File.WriteAllBytes(Path.Combine(folder, "kill.wav"), Wav(1, 16, 7999, 400));
            OperatorSounds sounds = new OperatorSounds(folder, 1f, new ManualLogSource("test"));
            // 8000 data bytes of mono 16-bit audio are 4000 samples, which last 0.5 s at 8000 Hz.
            Assert.Equal(0.5f, sounds.Clip(OperatorSounds.Spawn).length, 4);
            Assert.Equal(new AudioClip[] { null, null, null }, new[] { OperatorSounds.Waiting, OperatorSounds.Vanish, OperatorSounds.Kill }.Select(sounds.Clip));

            File.Delete(Path.Combine(folder, "spawn.wav"));
            byte[] truncated = Wav(1, 16, 22050, 400);
            File.WriteAllBytes(Path.Combine(folder, "waiting.wav"), truncated.Take(truncated.Length - 100).ToArray());
            File.WriteAllBytes(Path.Combine(folder, "vanish.wav"), Wav(1, 16, 96001, 400));
            File.WriteAllBytes(Path.Combine(folder, "kill.wav"), Wav(1, 16, 96000, 400));
            sounds = new OperatorSounds(folder, 1f, new ManualLogSource("test"));
            // Only index 3, the 96000 Hz kill file, is expected to load, so 96000 is the inclusive
            // upper limit.
            Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(index => sounds.Clip(index) == null));
            // Six disable warnings are expected across the two loads.
            Assert.Equal(6, game.Count("[Warning:test] Operator sound disabled for "));
            Assert.Contains("waiting.wav: Invalid WAV chunk size", game.Log);
        }

        /// <summary>
        /// Builds a 44-byte PCM WAV header followed by silent data. BinaryWriter writes the char
        /// arrays as ASCII bytes and the integers little-endian. For 1 channel, 16 bits and 8000
        /// Hz, the byte rate is 16000 and the block align is 2.
        /// </summary>
        private static byte[] Wav(int channels, int bits, int rate, int dataBytes)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII);
            writer.Write("RIFF".ToCharArray());
            // The RIFF size counts everything after this field: 4 bytes of "WAVE", the 24-byte fmt
            // chunk and the 8-byte data header, which is 36, plus the data.
            writer.Write(36 + dataBytes);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(rate);
            writer.Write(rate * channels * bits / 8);
            writer.Write((short)(channels * bits / 8));
            writer.Write((short)bits);
            writer.Write("data".ToCharArray());
            writer.Write(dataBytes);
            writer.Write(new byte[dataBytes]);
            return stream.ToArray();
        }

        /// <summary>
        /// No spawn may occur while time is frozen, while hp is zero or while the player is flagged
        /// dead. Once all three are cleared, exactly one spawn follows.
        /// </summary>
        [Fact]
        public void CountdownPausesSpawnsOnceAndEndsWithTheScene()
        {
            using Game game = new Game();
            NewMovement player = (NewMovement)game.Player;
            Time.timeScale = 0f;
            game.Run(125f);
            Time.timeScale = 1f;
            player.hp = 0;
            game.Run(125f);
            player.hp = 100;
            player.dead = true;
            game.Run(125f);
            Assert.DoesNotContain("spawned", game.Log);
            player.dead = false;
            Assert.True(game.RunUntilSpawn());
            game.Run(125f);
            Assert.Equal(1, game.Count("spawned"));

            // Keeps the player alive across the reload so the countdown can run again in the new
            // scene.
            UnityEngine.Object.DontDestroyOnLoad(player.gameObject);
            SceneManager.LoadScene(Game.Level);
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            game.Run(1f);
            AudioSource loop = game.Sounds.Last();
            SceneManager.LoadScene(Game.Level);
            game.Frames(1);
            // Reloading the scene must destroy the looping waiting sound and stop all drawing.
            Assert.True(loop == null);
            Assert.Null(GUI.lastTexture);
        }

        /// <summary>
        /// Three cases: a release of 0.08 s does not count as letting go, a stick value of 0.27
        /// counts as held while 0.26 counts as released, and release timing is checked with exact
        /// frames.
        /// </summary>
        [Fact]
        public void WaitingNeedsEveryControlLetGoLongEnough()
        {
            using (Game game = new Game())
            {
                Input.anyKey = true;
                Assert.True(game.RunUntilSpawn());
                game.Run(2f);
                Input.anyKey = false;
                game.Run(0.08f);
                Input.anyKey = true;
                game.Run(5f);
                Assert.True(game.Hp <= 0);
            }
            foreach ((float stick, bool killed) in new[] { (0.27f, true), (0.26f, false) })
            {
                using Game game = new Game();
                Input.SetAxisRaw("Horizontal", stick);
                Assert.True(game.RunUntilSpawn());
                game.Run(7f);
                Assert.Equal(killed, game.Hp <= 0);
            }
            using (Game game = new Game())
            {
                // 1/64 is exact in binary floating point, so 320 frames add up to exactly 5 s with
                // no rounding drift.
                const float exactFrame = 1f / 64f;
                Input.anyKey = true;
                Assert.True(game.RunUntilSpawn(exactFrame));
                Assert.True(game.RunUntil(() => game.Played("waiting"), 1f, exactFrame));
                // The release comes on the 320th frame after waiting began, which is exactly 5 s,
                // and it must still make the operator vanish without hurting the player.
                game.Frames(319, exactFrame);
                Input.anyKey = false;
                game.Frames(1, exactFrame);
                Assert.True(game.Played("vanish"));
                game.Run(2f);
                Assert.Equal(100, game.Hp);
            }
        }

        /// <summary>
        /// This player has no GetHurt method, so the fatal hit must fall back to Die, which sets hp
        /// to 0.
        /// </summary>
        public sealed class PlayerWithDieOnly : MonoBehaviour
        {
            public int hp = 100;

            public void Die()
            {
                hp = 0;
            }
        }

        /// <summary>
        /// GetHurt throws here, so hp stays at 100 and the failure must be logged instead of
        /// breaking the game.
        /// </summary>
        public sealed class PlayerWithFailingGetHurt : MonoBehaviour
        {
            public int hp = 100;

            public void GetHurt(int damage, bool invincible, float multiplier)
            {
                throw new InvalidOperationException("hurt failed");
            }
        }

        [Fact]
        public void FatalHitFallsBackToDieAndSurvivesAFailingCall()
        {
            FatalHit<PlayerWithDieOnly>(0, false);
            FatalHit<PlayerWithFailingGetHurt>(100, true);
        }

        /// <summary>
        /// A held key lets the operator kill. The test checks that drawing stops afterwards and
        /// compares the hp and error log with the expected values.
        /// </summary>
        private static void FatalHit<T>(int hpAfter, bool failureLogged) where T : Component, new()
        {
            using Game game = new Game(addPlayer: false);
            // The game's player class is looked up by name; here a test player stands in for it.
            typeof(Plugin).GetField("playerType", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(game.Plugin, typeof(T));
            // The player is added after playerType is replaced, so the plugin resolves the test
            // class.
            game.AddPlayer<T>();
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            game.Run(7f);
            Assert.Null(GUI.lastTexture);
            Assert.Equal(hpAfter, game.Hp);
            Assert.Equal(failureLogged, game.Log.Contains("[Error:Nullscape Operator] Fatal hit call failed: "));
        }

        /// <summary>
        /// The requested height fraction of 0.9 is clamped to 0.75, the center at 0 is moved so the
        /// image stays on screen, and the 30-degree sway is limited to about 14 degrees.
        /// </summary>
        [Fact]
        public void DrawClampsSettingsStaysOnScreenAndRestoresGuiState()
        {
            using Game game = new Game(config: "[Visuals]\nScreenHeightFraction = 0.9\nLeftScreenCenter = 0\nSwayAngleDegrees = 30");
            Matrix4x4 moved = Matrix4x4.identity;
            moved.m03 = 5f;
            // These non-default GUI values must come back unchanged after every frame the operator
            // draws in.
            GUI.matrix = moved;
            GUI.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            GUI.depth = 7;
            Input.anyKey = true;
            Assert.True(game.RunUntilSpawn());
            double largestTilt = 0;
            float leftmost = float.MaxValue;
            game.RunUntil(() =>
            {
                Assert.Equal(moved, GUI.matrix);
                Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.5f), GUI.color);
                Assert.Equal(7, GUI.depth);
                // The run stops once nothing is drawn any more, or after 8 s.
                if (GUI.lastTexture == null)
                    return true;
                Rect rect = GUI.lastRect;
                Assert.Equal(0.75f * Screen.height, rect.height, 3);
                Assert.True(rect.x >= 0f && rect.y >= 0f && rect.x + rect.width <= Screen.width && rect.y + rect.height <= Screen.height);
                leftmost = Math.Min(leftmost, rect.x);
                largestTilt = Math.Max(largestTilt, Game.Tilt);
                return false;
            }, 8f);
            Assert.Equal(0f, leftmost);
            Assert.InRange(largestTilt, 13.5, 14.0001);
        }
    }
}
