/*
 * BepInEx plugin that, once per level, waits a random span of active play and then spawns an
 * OperatorEncounter over the player. Awake binds the settings, loads the sounds and textures from
 * folders beside the plugin assembly and resets the per-scene state, and every later scene change
 * resets it again. Update gates everything on the Enabled setting, loaded textures and a gameplay
 * scene; it finds the player by reflection, counts unpaused time while the player is alive, then
 * drives the encounter each frame while OnGUI draws it. ApplyFatalHit delivers the encounter's
 * fatal hit by calling the player's damage method through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NullscapeOperator
{
    [BepInPlugin("selvebex.ultrakill.nullscapeoperator", "Nullscape Operator", "1.3.5")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps raw scene names to readable labels, ignoring case. The labels drive IsGameplayScene
        /// and the log output, and a name not listed here is kept as it is.
        /// </summary>
        private static readonly Dictionary<string, string> KnownScenes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "241a6a8caec7a13438a5ee786040de32", "Intro" },
            { "b3e7f2f8052488a45b35549efb98d902", "Main Menu" },
            { "4f8ecffaa98c2614f89922daf31fa22d", "Bootstrap" },
            { "eb57c9574cb2e624799753de0f8ffcad", "Level 0-1" },
            { "7927c42db92e4164cae682a55e6b7725", "Level 0-2" },
            { "5bcb2e0461e7fce408badfcb6778c271", "Level 0-3" },
            { "3e978dea8d12a0146b46cb0c302d66e2", "Level 0-4" },
            { "5541f073d290f4348884fa3f76072afd", "Level 0-5" },
            { "bed42b2b2baee8e4e91e0dce20965c80", "Level 1-1" },
            { "8038b251ea4683b4db4ef432205184f6", "Level 1-2" },
            { "8bb7c995619939c449fa474a046a0e10", "Level 1-3" },
            { "36abcaae9708abc4d9e89e6ec73a2846", "Level 1-4" },
            { "55e17289238a28d488af367454267a0d", "Level 2-1" },
            { "6440445a799e22842babe18edf7da792", "Level 2-2" },
            { "4e039f071c1fba04a82a7b6b44feadc2", "Level 2-3" },
            { "e33f259a6c8241e46a5cbe4869cf059f", "Level 2-4" },
            { "eedb12c9580191843af569e5c1f747d0", "Level 3-1" },
            { "f1aa2efdf8dccae45b1396aef397ed79", "Level 3-2" },
            { "35e79ad18419eb54c99acadb947ec056", "Level 4-1" },
            { "3ccffeb3aeb6d3848be2264c18b62a52", "Level 4-2" },
            { "38748a67bc9e67a43956a92f87d1e742", "Level 4-3" },
            { "ac1675e648695a343bd064c6d0c56e57", "Level 4-4" },
            { "fba3bcfce7b99ae4d90356c81c5586b3", "Level 5-1" },
            { "e964cf0ffaa9e0e4e940b5c738983796", "Level 5-2" },
            { "05467c3b58b659d488c34adf5963fd5e", "Level 5-3" },
            { "37e4fc7501da6c44a9d2154603fdcad5", "Level 5-4" },
            { "e6c1048e72392b94ab51eadc3d5bb481", "Level 6-1" },
            { "28553bdf5ebfbd94a848afd933e0dfb1", "Level 6-2" },
            { "401a07bc9536abc4d88d37641bf1d12c", "Level 7-1" },
            { "aa55551f768b5224997a4b5e0ef315ea", "Level 7-2" },
            { "a952d42adc8d6724887c991e5376f170", "Level 7-3" },
            { "6e981b1865c649749a610aafc471e198", "Level 7-4" },
            { "07b47256f0da7f941947e74905ad16b4", "Level 0-S" },
            { "5d90a7ae80eab2244b5bd784a77d3724", "Level 1-S" },
            { "9dcce8702f56e7349ba1ecc71ba5f42a", "Level 2-S" },
            { "388594c020ef7c240afc673f062e6425", "Level 4-S" },
            { "1567f75bc4488644684d7a25471dbe95", "Level 5-S" },
            { "aa8b84f8b1443ef4783afbc6b1db1e30", "Level 7-S" },
            { "005a4f2ce549277458596ee0f0d6e88c", "Level P-1" },
            { "1f290c2101e628540bf9c6d1d2140750", "Level P-2" },
            { "36c5b4853d1d63d4686ea9a23ca61f8c", "Level E-0" },
            { "920eb5e368b1f154a800f39c4c78c41c", "Level E-1" },
            { "4c18368dae54f154da2ae65baf0e630e", "Intermission1" },
            { "d8e7c3bbb0c2f3940aa7c51dc5849781", "Intermission2" },
            { "9240e656c89994d44b21940f65ab57da", "Cybergrind" },
            { "7b3cb6a0a342eb54dafe5552d4820eeb", "Sandbox" },
            { "e92f893de47503a4f959f7d5bca84261", "Museum" }
        };

        private ConfigEntry<bool> encountersEnabled;
        private ConfigEntry<bool> runOnSecrets;
        /// <summary>
        /// Indexed in the order LoadTextures reads the files, which OperatorEncounter.Draw relies
        /// on.
        /// </summary>
        private readonly Texture2D[] textures = new Texture2D[4];
        private OperatorSounds soundEffects;
        private ConfigEntry<float> uiHeight;
        private ConfigEntry<float> leftPosition;
        private ConfigEntry<float> swayAngle;
        private ConfigEntry<float> soundVolume;

        private Type playerType;
        private Component player;
        private OperatorEncounter encounter;
        /// <summary>
        /// Limits encounters to one per scene; only ResetForScene clears it.
        /// </summary>
        private bool spawnedThisLevel;
        /// <summary>
        /// Seconds of unpaused play with a live player, counted toward spawnDelay.
        /// </summary>
        private float elapsed;
        /// <summary>
        /// Unscaled time before which the next player search may not run.
        /// </summary>
        private float nextLookup;
        private float spawnDelay;
        private bool texturesReady;
        private string sceneLabel;
        /// <summary>
        /// Handle of the scene whose state is currently loaded; Update compares it with the active
        /// scene in case a change was not seen through the event.
        /// </summary>
        private int currentSceneHandle = int.MinValue;

        private void Awake()
        {
            encountersEnabled = Config.Bind("General", "Enabled", true, "Enable Operator encounters.");
            runOnSecrets = Config.Bind("General", "IncludeSecretAndPrimeLevels", true,
                                       "Enable on secret/prime levels too.");
            uiHeight = Config.Bind("Visuals", "ScreenHeightFraction", 0.52f,
                                   "Operator UI height relative to screen height (0.20 to 0.75).");
            leftPosition = Config.Bind("Visuals", "LeftScreenCenter", 0.20f,
                                       "Horizontal center position as fraction of screen width (0.12 to 0.36). Left side by default.");
            swayAngle = Config.Bind("Visuals", "SwayAngleDegrees", 7.5f,
                                    "Rocking tilt in degrees while yellow; green/red use softer tilt (0 to 14).");
            soundVolume = Config.Bind("Audio", "Volume", 1f, "Volume of the Operator sound effects, 0 to 1.");
            // Sound files are read from a sounds folder next to the plugin assembly; a missing
            // file only mutes that one sound.
            soundEffects = new OperatorSounds(
                System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sounds"),
                soundVolume.Value, Logger);
            // If any texture fails to load, encounters stay off for the session, because
            // texturesReady is never set again.
            texturesReady = LoadTextures();

            SceneManager.activeSceneChanged += OnSceneChanged;
            // Initialises per-scene state for the scene that is already active, since the handler
            // only runs on later changes.
            ResetForScene(SceneManager.GetActiveScene());
        }

        private void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            ResetForScene(newScene);
        }

        /// <summary>
        /// Drops any running encounter and restarts the per-scene timers, the player lookup and the
        /// spawn delay. A null scene name becomes an empty label, which IsGameplayScene rejects.
        /// </summary>
        private void ResetForScene(Scene scene)
        {
            DisposeEncounter();
            currentSceneHandle = scene.handle;
            spawnedThisLevel = false;
            elapsed = 0f;
            nextLookup = 0f;
            player = null;
            sceneLabel = KnownScenes.TryGetValue(scene.name ?? string.Empty, out string label) ? label : scene.name ?? string.Empty;
            spawnDelay = DetermineDelay(sceneLabel);
            Logger.LogInfo("Scene: " + sceneLabel + " / Operator spawn scheduled in " + spawnDelay.ToString("0") + " seconds of active gameplay.");
        }

        /// <summary>
        /// Picks a uniform random delay of roughly 1 to 120 seconds.
        /// </summary>
        private static float DetermineDelay(string sceneName)
        {
            return UnityEngine.Random.Range(1.01f, 119.99f);
        }

        /// <summary>
        /// Menus, the other listed non-level scenes, intermissions and any label containing credit
        /// never spawn. Level labels always qualify except secret and prime ones, which need
        /// IncludeSecretAndPrimeLevels: Level 4-S contains -S and Level P-1 contains P-. Any other
        /// label qualifies only if it is a 32-character hex string, meaning a scene name that is
        /// absent from KnownScenes.
        /// </summary>
        private bool IsGameplayScene()
        {
            string name = sceneLabel;
            if (string.IsNullOrEmpty(name))
                return false;

            if (name.Equals("Intro", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Main Menu", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Bootstrap", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Sandbox", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Museum", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("uk_construct", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Endless", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Cybergrind", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Intermission", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("credit", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (name.StartsWith("Level ", StringComparison.OrdinalIgnoreCase))
                return runOnSecrets.Value || (!name.Contains("-S") && !name.Contains("P-"));

            return name.Length == 32 && IsHex(name);
        }

        private static bool IsHex(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (!Uri.IsHexDigit(value[index]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Searches every loaded assembly for a type named NewMovement and caches it, rescanning on
        /// each lookup until one is found. Returns the first loaded object of that type, or null.
        /// </summary>
        private Component FindPlayer()
        {
            if (playerType == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    playerType = assembly.GetType("NewMovement", false);
                    if (playerType != null)
                        break;
                }
            }
            if (playerType == null)
                return null;
            return UnityEngine.Object.FindObjectOfType(playerType) as Component;
        }

        private void Update()
        {
            // Backs up the scene-change event: if the active handle differs from the one last
            // reset, the state is reset now.
            if (SceneManager.GetActiveScene().handle != currentSceneHandle)
                ResetForScene(SceneManager.GetActiveScene());

            // Turning the feature off, or leaving gameplay, removes any active encounter at once.
            if (!encountersEnabled.Value || !texturesReady || !IsGameplayScene())
            {
                DisposeEncounter();
                return;
            }

            // A missing or inactive player is searched for at most once per second of unscaled
            // time, so the search also runs while the game is paused.
            if (player == null || !player.gameObject.activeInHierarchy)
            {
                if (Time.unscaledTime < nextLookup)
                    return;
                nextLookup = Time.unscaledTime + 1f;
                player = FindPlayer();
                if (player == null)
                    return;
            }

            // While an encounter exists the spawn timer does not advance; the encounter pauses
            // itself when the time scale is near zero.
            if (encounter != null)
            {
                encounter.Update(Mathf.Max(0f, Time.deltaTime));
                if (encounter.Finished)
                    DisposeEncounter();
                return;
            }

            if (spawnedThisLevel)
                return;
            // The spawn countdown advances only while the game is unpaused and the player is
            // alive, as judged by IsDead.
            if (Time.timeScale <= 0.01f || IsDead(player))
                return;

            elapsed += Mathf.Max(0f, Time.deltaTime);
            if (elapsed < spawnDelay)
                return;

            // Volume is refreshed from the config at each spawn, so edits made in game apply to
            // the next encounter.
            soundEffects.Volume = Mathf.Clamp01(soundVolume.Value);
            encounter = new OperatorEncounter(player, textures, uiHeight.Value, leftPosition.Value, swayAngle.Value,
                                              ApplyFatalHit, soundEffects, Logger);
            spawnedThisLevel = true;
            Logger.LogInfo("Operator apparition spawned on " + sceneLabel);
        }

        private void OnGUI()
        {
            // Draws only a live encounter, and only while the Enabled setting is on.
            if (encountersEnabled != null && encountersEnabled.Value && encounter != null && !encounter.Finished)
                encounter.Draw();
        }

        /// <summary>
        /// Reads optional hp and dead fields by reflection: a null target, hp at or below zero, or
        /// a bool dead that is true counts as dead. If a field is absent or reading it throws, the
        /// player is treated as alive.
        /// </summary>
        private static bool IsDead(Component target)
        {
            if (target == null)
                return true;
            try
            {
                FieldInfo hp = target.GetType().GetField("hp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (hp != null && Convert.ToDouble(hp.GetValue(target)) <= 0d)
                    return true;
                FieldInfo dead = target.GetType().GetField("dead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (dead != null && dead.FieldType == typeof(bool) && (bool)dead.GetValue(target))
                    return true;
            }
            catch
            {
            }
            return false;
        }

        private void ApplyFatalHit()
        {
            // Does nothing if the player is gone or already dead, so a player who dies during the
            // attack frame is not hit again.
            if (player == null || IsDead(player))
                return;

            try
            {
                Type playerType = player.GetType();
                MethodInfo methodUsed = null;
                // Uses the first GetHurt overload reflection lists that has 3 to 7 parameters
                // starting with int, bool and float, passing 99999, true and 1. The remaining
                // parameters take their declared defaults, or else false for bool and 0.35 for
                // float; an overload with any other parameter that lacks a default is skipped.
                foreach (MethodInfo method in playerType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                {
                    if (method.Name != "GetHurt")
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 3 || parameters.Length > 7)
                        continue;
                    if (parameters[0].ParameterType != typeof(int) ||
                        parameters[1].ParameterType != typeof(bool) ||
                        parameters[2].ParameterType != typeof(float))
                        continue;
                    object[] arguments = new object[parameters.Length];
                    arguments[0] = 99999;
                    arguments[1] = true;
                    arguments[2] = 1f;
                    bool defaultsAvailable = true;
                    for (int index = 3; index < parameters.Length; index++)
                    {
                        // A DefaultValue of DBNull means there is no usable default, so such a
                        // parameter falls through to the type-based values.
                        if (parameters[index].HasDefaultValue && parameters[index].DefaultValue != DBNull.Value)
                            arguments[index] = parameters[index].DefaultValue;
                        else if (parameters[index].ParameterType == typeof(bool))
                            arguments[index] = false;
                        else if (parameters[index].ParameterType == typeof(float))
                            arguments[index] = 0.35f;
                        else
                        {
                            defaultsAvailable = false;
                            break;
                        }
                    }
                    if (!defaultsAvailable)
                        continue;
                    // methodUsed is set before Invoke, so if the call throws, the catch logs it
                    // and Die is not tried.
                    methodUsed = method;
                    methodUsed.Invoke(player, arguments);
                    break;
                }
                // Falls back to a parameterless Die only when no GetHurt overload fits.
                if (methodUsed == null)
                {
                    MethodInfo die = playerType.GetMethod("Die", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (die != null)
                        die.Invoke(player, null);
                    else
                        Logger.LogError("Could not find a supported NewMovement fatal damage method.");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("Fatal hit call failed: " + exception);
            }
        }

        private bool LoadTextures()
        {
            // Loads the idle, waiting, danger and killing images into slots 0 to 3 in that order.
            // All four must succeed, or the method returns false and encounters stay disabled;
            // textures loaded before a failure stay in the array and are destroyed in OnDestroy.
            string directory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets");
            string[] names = { "idle.png", "waiting.png", "danger.png", "killing.png" };
            try
            {
                for (int index = 0; index < names.Length; index++)
                {
                    string path = System.IO.Path.Combine(directory, names[index]);
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    // LoadImage replaces the 2x2 size and contents with the decoded image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data, false))
                        throw new System.IO.IOException("Invalid image: " + path);
                    // Point filtering keeps the pixels sharp when the image is scaled, and Clamp
                    // stops edge pixels from wrapping around.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    textures[index] = texture;
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not load Operator textures: " + exception);
                return false;
            }
        }

        private void DisposeEncounter()
        {
            // Does nothing when no encounter exists, so callers need not check first.
            if (encounter == null)
                return;
            encounter.Dispose();
            encounter = null;
        }

        private void OnDestroy()
        {
            // Unsubscribes first so no reset runs during teardown, then ends the encounter and
            // destroys the clips and textures this plugin created.
            SceneManager.activeSceneChanged -= OnSceneChanged;
            DisposeEncounter();
            if (soundEffects != null)
                soundEffects.Dispose();
            foreach (Texture2D texture in textures)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
            }
        }
    }
}
