// Stand-in for UnityEngine's rendering, animation and 2D physics types; they keep the values set, nothing is simulated (Unity engine, not available here).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public Color backgroundColor;
        public float orthographicSize = 5;
        public int pixelWidth = 1080, pixelHeight = 1920;

        // Orthographic projection centred on the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float k = 2 * orthographicSize / pixelHeight;
            var p = transform.position;
            return new Vector3(p.x + (position.x - pixelWidth / 2f) * k, p.y + (position.y - pixelHeight / 2f) * k, p.z + position.z);
        }
    }

    public class Material : Object
    {
        public Color color { get; set; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public byte[] imageBytes { get; set; }
    }

    public static class ImageConversion
    {
        static readonly byte[] blankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        // Keeps the bytes; a PNG's size is read from its header.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            tex.imageBytes = data;
            if (data != null && data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
                tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            }
            // Returns true even for null or non-image bytes, unlike Unity, which returns false
            // when the data can't be decoded.
            return true;
        }

        /// <summary>
        /// Gives back the stored bytes unchanged rather than encoding pixels, and a texture with no
        /// bytes gives one fixed blank PNG, unlike Unity, which encodes the texture's contents.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.imageBytes ?? (byte[])blankPng.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, where they set the sprite's area of the
        /// texture and its origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> integers = new Dictionary<string, int>();

        public List<string> triggers = new List<string>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetTrigger(string name) => triggers.Add(name);
        public void SetInteger(string name, int value) => integers[name] = value;
        public int GetInteger(string name) => integers.TryGetValue(name, out var v) ? v : 0;
    }

    public sealed class SpriteRenderer : Component
    {
    }

    public enum ForceMode2D { Force, Impulse }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }

        // Both modes change the velocity by the force, for a mass of 1 (no physics step).
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) => velocity += force;
    }

    public sealed class PhysicsMaterial2D : Object
    {
        public float bounciness { get; set; }
    }

    public sealed class CapsuleCollider2D : Component
    {
        public PhysicsMaterial2D sharedMaterial { get; set; }
    }

    public class Collision2D
    {
        public Collision2D(GameObject other) { gameObject = other; }

        public GameObject gameObject { get; }
    }
}
