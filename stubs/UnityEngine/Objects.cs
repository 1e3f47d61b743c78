// Stand-in for UnityEngine's object model: Object, GameObject, the components the plug-in touches,
// Resources and coroutines. Not the engine: objects live in one flat scene list, without a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // GameObjects in the running scene (prefabs registered in Resources are not in it)
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            // Only a GameObject in the scene list is handled, and it goes at once with OnDestroy
            // sent to its components. Unity also destroys a lone component passed here and does
            // the destruction after the current Update loop.
            if (go == null || !Scene.Remove(go)) return;
            foreach (Component c in go.Components.ToArray()) Engine.Send(c, "OnDestroy");
        }

        public static void DontDestroyOnLoad(Object target) { }

        // Clones a GameObject with copies of its components, then calls their Awake
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject src = (GameObject)(Object)original;
            GameObject go = new GameObject(src.name + "(Clone)");
            go.transform.position = position;
            foreach (Component c in src.Components)
            {
                // MemberwiseClone copies fields shallowly, so lists and references to other
                // components stay shared with the prefab. Unity copies serialized fields and
                // points references inside the object at the clone's own components.
                Component copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.Components.Add(copy);
            }
            foreach (Component c in go.Components.ToArray()) Engine.Send(c, "Awake");
            return (T)(Object)go;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Scene.SelectMany(go => go.Components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Scene.Add(this);
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component
        {
            T c = Activator.CreateInstance<T>();
            c.gameObject = this;
            Components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        // No hierarchy here: the children are the object itself
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Components.OfType<T>().ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine to its first yield now; Engine.Frame steps it after that
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            if (c.Step()) Engine.Coroutines.Add(c);
            return c;
        }
    }

    public class Coroutine
    {
        readonly IEnumerator routine;
        float waitUntil;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        // false once the routine has ended
        internal bool Step()
        {
            if (Time.unscaledTime < waitUntil) return true;
            if (!routine.MoveNext()) return false;
            WaitForSecondsRealtime wait = routine.Current as WaitForSecondsRealtime;
            if (wait != null) waitUntil = Time.unscaledTime + wait.Seconds;
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public class AudioClip : Object { }

    // Prints what sounds instead of playing it
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;

        public void Play() { Print(clip); }
        public void PlayOneShot(AudioClip shot) { Print(shot); }

        void Print(AudioClip c)
        {
            Console.WriteLine("[Audio] " + gameObject.name + ": " + (c == null ? "(no clip)" : c.name)
                + " pitch=" + pitch.ToString("F3") + " volume=" + volume.ToString("F2"));
        }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// SetPixel and Apply do nothing here; in Unity they store the pixel and upload the
        /// texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        // The host registers its prefabs here; an asset is not part of the scene
        public static void Register(string path, Object asset)
        {
            Assets[path] = asset;
            Object.Scene.Remove(asset as GameObject);
        }

        public static T Load<T>(string path) where T : Object
        {
            Object asset;
            return Assets.TryGetValue(path, out asset) ? asset as T : null;
        }
    }
}
