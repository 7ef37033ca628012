// Stand-in for the Unity engine's images, sound and immediate-mode GUI, which cannot be had here.
// Only the members that the plugin, the start and the tests use. Nothing is shown or heard: GUI
// keeps its last draw call and AudioSource tells when it starts, so that a host can read them.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Point
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum ScaleMode
    {
        ScaleToFit
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or JPG) bytes into the texture; false on bad data.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            try
            {
                // Only the decoded size is kept and the pixels are thrown away, unlike Unity,
                // which loads them into the texture; markNonReadable is ignored here as well.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                texture.width = image.Width;
                texture.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        private int frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        }

        public float length
        {
            get { return samples.Length / (float)frequency; }
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples + data.Length > samples.Length)
                return false;
            Array.Copy(data, 0, samples, offsetSamples, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        /// <summary>Raised by Play, so that the host can tell which sound starts.</summary>
        public static event Action<AudioSource> played;

        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; }
        public AudioClip clip { get; set; }
        /// <summary>
        /// Here isPlaying stays true until Stop is called, even when a clip that does not loop
        /// would have ended, unlike Unity, where it turns false once playback finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            played?.Invoke(this);
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }

        public Vector2 center
        {
            get { return new Vector2(x + width / 2f, y + height / 2f); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    /// <summary>Only the plane part that the GUI uses: a 2D rotation and translation.</summary>
    public struct Matrix4x4
    {
        public float m00;
        public float m01;
        public float m03;
        public float m10;
        public float m11;
        public float m13;

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4 { m00 = 1f, m11 = 1f }; }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10,
                m01 = a.m00 * b.m01 + a.m01 * b.m11,
                m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m03,
                m10 = a.m10 * b.m00 + a.m11 * b.m10,
                m11 = a.m10 * b.m01 + a.m11 * b.m11,
                m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m13
            };
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static int depth { get; set; }

        /// <summary>The last draw call of this frame (lastTexture is null when nothing was drawn).</summary>
        public static Texture2D lastTexture { get; internal set; }
        public static Rect lastRect { get; private set; }
        public static Matrix4x4 lastMatrix { get; private set; }
        public static Color lastColor { get; private set; }

        /// <summary>
        /// Nothing is drawn and scaleMode and alphaBlend are ignored in this stub; only the
        /// arguments and the current matrix and color are kept for the host to read, while Unity
        /// renders the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend)
        {
            lastTexture = image;
            lastRect = position;
            lastMatrix = matrix;
            lastColor = color;
        }
    }

    public static class GUIUtility
    {
        /// <summary>Turns the GUI matrix by angle degrees (clockwise on screen) about the pivot.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float radians = angle * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            Matrix4x4 rotation = new Matrix4x4
            {
                m00 = cos,
                m01 = -sin,
                m03 = pivot.x - (cos * pivot.x - sin * pivot.y),
                m10 = sin,
                m11 = cos,
                m13 = pivot.y - (sin * pivot.x + cos * pivot.y)
            };
            GUI.matrix = rotation * GUI.matrix;
        }
    }
}
