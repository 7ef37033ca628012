/*
 * Runs one timed on-screen apparition as a small state machine: Update moves it from Intro into
 * Waiting, then either Leaving or Warning and Attacking, and Draw renders the sprite for the
 * current phase with its alpha and sway. Phase, elapsedInPhase and alpha are shared by both
 * methods, so Draw shows whatever Update last set. In Waiting, letting go of every key and stick
 * makes it fade away, while keeping input held until the time limit escalates to a warning and
 * then invokes the fatal-damage callback once. Enter handles each transition and its sound, and
 * Finish ends the encounter and releases its audio object, after which Update and Draw do nothing.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace NullscapeOperator
{
    internal sealed class OperatorEncounter : IDisposable
    {
        /// <summary>
        /// Phase lengths in seconds, compared against elapsedInPhase, which Enter resets on every
        /// transition; ReleaseGracePeriod is how long all input must stay released during Waiting
        /// before the apparition leaves.
        /// </summary>
        private const float IntroDuration = 0.65f;
        private const float YellowDuration = 5.0f;
        private const float ReleaseGracePeriod = 0.1f;
        private const float LeaveDuration = 0.55f;
        private const float RedWarningDuration = 1.0f;
        private const float AttackFrameDuration = 0.14f;
        /// <summary>
        /// Absolute raw axis value that a stick must exceed to count as held.
        /// </summary>
        private const float StickDeadZone = 0.26f;

        private readonly Component player;
        private readonly Texture2D[] textures;
        private readonly Action dealFatalDamage;
        private readonly ManualLogSource logger;
        private readonly OperatorSounds sounds;
        private readonly GameObject soundObject;
        private readonly float screenHeightFraction;
        private readonly float leftCenterFraction;
        private readonly float swayAngle;
        /// <summary>
        /// Looping source that is attached to soundObject only while in Waiting; Enter and Finish
        /// remove it.
        /// </summary>
        private AudioSource waitingAudio;

        private enum Phase
        {
            Intro,
            Waiting,
            Leaving,
            Warning,
            Attacking,
            Finished,
        }

        private Phase phase;
        private float elapsedInPhase;
        private float releasedFor;
        /// <summary>
        /// Draw opacity; only Leaving lowers it, and Enter restores it to 1.
        /// </summary>
        private float alpha = 1f;

        public bool Finished
        {
            get { return phase == Phase.Finished; }
        }

        /// <summary>
        /// Clamps the layout values into fixed ranges, so a height of 0.9 becomes 0.75 and a sway
        /// of -3 becomes 0. It then creates the host object for the waiting loop and plays the
        /// spawn sound; the encounter starts in Intro because that is the enum's default value.
        /// </summary>
        public OperatorEncounter(Component player, Texture2D[] textures, float height, float left, float sway,
                                 Action dealFatalDamage, OperatorSounds sounds, ManualLogSource logger)
        {
            this.player = player;
            this.textures = textures;
            this.dealFatalDamage = dealFatalDamage;
            this.sounds = sounds;
            this.logger = logger;
            screenHeightFraction = Mathf.Clamp(height, 0.2f, 0.75f);
            leftCenterFraction = Mathf.Clamp(left, 0.12f, 0.36f);
            swayAngle = Mathf.Clamp(sway, 0f, 14f);
            soundObject = new GameObject("NullscapeOperator_WaitingAudio");
            if (sounds != null)
                sounds.Play(OperatorSounds.Spawn);
        }

        public void Update(float deltaTime)
        {
            if (Finished)
                return;

            // Losing the player ends the encounter outright instead of pausing it.
            if (player == null || !player.gameObject.activeInHierarchy)
            {
                Finish();
                return;
            }
            // A paused game freezes every timer, so the player can be neither attacked nor
            // released during a pause.
            if (Time.timeScale <= 0.001f)
                return;

            // Negative deltas are ignored so the timers never run backwards.
            float delta = Mathf.Max(0f, deltaTime);
            elapsedInPhase += delta;

            switch (phase)
            {
                case Phase.Intro:
                    if (elapsedInPhase >= IntroDuration)
                        Enter(Phase.Waiting);
                    break;

                case Phase.Waiting:
                    // Release time accumulates only across consecutive frames with no input; any
                    // held key or stick moved past the dead zone resets it.
                    if (!AnyControlsHeld())
                    {
                        releasedFor += delta;
                        // Example: with nothing held for two frames of 0.05 s, releasedFor reaches
                        // 0.1 and the apparition leaves. Reaching YellowDuration with nothing held
                        // also leaves, and the break skips the warning check below.
                        if (releasedFor >= ReleaseGracePeriod || elapsedInPhase >= YellowDuration)
                        {
                            Enter(Phase.Leaving);
                            break;
                        }
                    }
                    else
                    {
                        releasedFor = 0f;
                    }

                    // Reached only while input is held, or has been released too briefly, so
                    // running out the five seconds this way escalates to the warning.
                    if (elapsedInPhase >= YellowDuration)
                        Enter(Phase.Warning);
                    break;

                case Phase.Leaving:
                    // Linear fade: at 0.275 s alpha is 1 - 0.5 = 0.5, and it reaches 0 as the
                    // phase ends.
                    alpha = 1f - Mathf.Clamp01(elapsedInPhase / LeaveDuration);
                    if (elapsedInPhase >= LeaveDuration)
                        Finish();
                    break;

                case Phase.Warning:
                    if (elapsedInPhase >= RedWarningDuration)
                        Enter(Phase.Attacking);
                    break;

                case Phase.Attacking:
                    // The attack frame shows for one short interval before damage. Damage is
                    // attempted only once because Finish follows whether or not the callback
                    // throws.
                    if (elapsedInPhase >= AttackFrameDuration)
                    {
                        try
                        {
                            dealFatalDamage();
                        }
                        catch (Exception exception)
                        {
                            logger.LogError("Operator could not damage player: " + exception);
                        }
                        Finish();
                    }
                    break;
            }
        }

        private static bool AnyControlsHeld()
        {
            // Input.anyKey also counts mouse buttons.
            if (Input.anyKey)
                return true;

            return StickMoved("Horizontal") || StickMoved("Vertical");
        }

        private static bool StickMoved(string axis)
        {
            try
            {
                // An axis that is not set up in the input settings makes this lookup throw. Both
                // exception types are treated as no movement, so a missing axis cannot stop the
                // encounter.
                return Mathf.Abs(Input.GetAxisRaw(axis)) > StickDeadZone;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (UnityException)
            {
                return false;
            }
        }

        public void Draw()
        {
            if (Finished)
                return;

            // Texture slots follow the order Plugin loads them in: 0 for Intro and Leaving, 1 for
            // Waiting, 2 for Warning and 3 for Attacking. Finished draws nothing.
            int textureIndex;
            switch (phase)
            {
                case Phase.Intro:
                case Phase.Leaving:
                    textureIndex = 0;
                    break;
                case Phase.Waiting:
                    textureIndex = 1;
                    break;
                case Phase.Warning:
                    textureIndex = 2;
                    break;
                case Phase.Attacking:
                    textureIndex = 3;
                    break;
                default:
                    return;
            }

            Texture2D texture = textures[textureIndex];
            if (texture == null)
                return;

            // Height is a fraction of the screen and width keeps the texture's aspect ratio. For
            // example, on a 1080-pixel-high screen with fraction 0.52, a 256x512 texture is drawn
            // 561.6 tall and 280.8 wide.
            float height = Screen.height * screenHeightFraction;
            float width = height * texture.width / texture.height;
            // Waiting uses faster and wider motion; the other phases sway at roughly a fifth to
            // under half of it. The 0.6 phase offset keeps the vertical bob out of step with the
            // horizontal sway.
            bool waiting = phase == Phase.Waiting;
            float t = elapsedInPhase;
            float rotationAngle = swayAngle * Mathf.Sin(t * (waiting ? 5.1f : 2.7f)) *
                                  (waiting ? 1f : 0.45f);
            float horizontalSway = Screen.width * (waiting ? 0.04f : 0.008f) *
                                   Mathf.Sin(t * (waiting ? 3.3f : 1.6f));
            float verticalSway = Screen.height * (waiting ? 0.054f : 0.012f) *
                                   Mathf.Sin(t * (waiting ? 3.3f : 2.0f) + 0.6f);
            // The centre sits at leftCenterFraction of the screen width, but at least half the
            // width plus 12 px from the left edge. Continuing the example on a 1920-wide screen
            // with fraction 0.2, the centre is max(152.4, 384) = 384, so left is 243.6 plus sway;
            // the clamps below keep the rect on screen whenever it fits.
            float left = Mathf.Max(width / 2f + 12f, Screen.width * leftCenterFraction) + horizontalSway - width / 2f;
            float top = Screen.height * 0.52f - height / 2f - verticalSway;
            Rect rect = new Rect(
                Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - width)),
                Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - height)),
                width,
                height);

            // RotateAroundPivot changes GUI.matrix, so the matrix, color and depth are saved here
            // and restored in finally. This leaves later GUI drawing unaffected even if drawing
            // throws.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            int oldDepth = GUI.depth;
            try
            {
                // A lower depth draws above other OnGUI layers.
                GUI.depth = -500;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUIUtility.RotateAroundPivot(rotationAngle, rect.center);
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Every transition restarts the phase clock, the release timer and full opacity, and stops
        /// the waiting loop, so the loop plays only while in Waiting. Intro and Warning have no
        /// entry sound.
        /// </summary>
        private void Enter(Phase next)
        {
            phase = next;
            elapsedInPhase = 0f;
            releasedFor = 0f;
            alpha = 1f;
            StopWaitingAudio();
            if (sounds == null)
                return;
            switch (next)
            {
                case Phase.Waiting:
                    waitingAudio = sounds.StartWaitingLoop(soundObject);
                    break;
                case Phase.Leaving:
                    sounds.Play(OperatorSounds.Vanish);
                    break;
                case Phase.Attacking:
                    sounds.Play(OperatorSounds.Kill);
                    break;
            }
        }

        /// <summary>
        /// Only the AudioSource component is destroyed; soundObject stays for reuse until Finish.
        /// </summary>
        private void StopWaitingAudio()
        {
            if (waitingAudio == null)
                return;
            waitingAudio.Stop();
            UnityEngine.Object.Destroy(waitingAudio);
            waitingAudio = null;
        }

        /// <summary>
        /// Idempotent, so Update, Dispose and the owner can each call it without harm.
        /// </summary>
        private void Finish()
        {
            if (Finished)
                return;
            phase = Phase.Finished;
            StopWaitingAudio();
            if (soundObject != null)
                UnityEngine.Object.Destroy(soundObject);
        }

        public void Dispose()
        {
            Finish();
        }
    }
}
