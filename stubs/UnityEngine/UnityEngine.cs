// Stand-in for the Unity engine: a plain replacement of the members the plug-in and the game's
// stand-in use. Engine.RunFrame is the host's frame step; audio clips are really read from disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Copies the original and its components (their fields as they are), then awakes the copy.
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)", false);
            foreach (var component in original.Components) copy.Attach(component.Copy());
            // The copy always awakes, even when the original is an inactive prefab; Unity keeps
            // the original's active state, so a copy of an inactive object stays inactive and
            // doesn't awake.
            copy.SetActive(true);
            return copy;
        }

        public static void Destroy(GameObject obj)
        {
            // Calls OnDestroy at once and leaves the object and its components readable; Unity
            // defers destruction to the end of the frame and then treats the object as destroyed.
            foreach (var behaviour in obj.Components.OfType<MonoBehaviour>()) Engine.Remove(behaviour);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public bool activeSelf { get; private set; }

        // A GameObject made inactive stands for a prefab: its components don't awake until SetActive(true).
        public GameObject(string name = "GameObject", bool active = true)
        {
            this.name = name;
            activeSelf = active;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeSelf) component.Wake();
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (var component in Components.ToArray()) component.Wake();
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // The stand-in has no child objects, so the object's own components are all there is.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        private bool _awake;
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy()
        {
            var copy = (Component)MemberwiseClone();
            copy._awake = false;
            return copy;
        }

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            if (this is MonoBehaviour behaviour) Engine.Add(behaviour);
            Engine.Call(this, "Awake");
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            // Whatever the routine yields, it resumes on the next RunFrame; Unity honours yield
            // instructions such as WaitForSeconds.
            if (coroutine.Step()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        internal Coroutine(IEnumerator routine) { _routine = routine; }

        // Runs to the next yield; false once the routine has ended.
        internal bool Step() => _routine.MoveNext();
    }

    // The stand-in's requests finish within SendWebRequest, so an operation is always done.
    public class AsyncOperation
    {
        public bool isDone => true;
    }

    // The host's side of the engine: frames, live behaviours and their coroutines.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static void Add(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        internal static void Remove(MonoBehaviour behaviour)
        {
            if (Behaviours.Remove(behaviour)) Call(behaviour, "OnDestroy");
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);

        public static void RunFrame(float deltaTime)
        {
            foreach (var behaviour in Behaviours.ToArray()) Call(behaviour, "Update");
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.Step()) Coroutines.Remove(coroutine);
            Time.time += deltaTime;
        }

        // Destroys every live behaviour and drops every coroutine, as when the game quits.
        public static void Reset()
        {
            foreach (var behaviour in Behaviours.ToArray()) Remove(behaviour);
            Coroutines.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>
        /// NextDouble never gives 1, while Unity's Random.value can return 1.0.
        /// </summary>
        public static float value => (float)Source.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public enum AudioType { WAV, OGGVORBIS }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        // Reads the clip's length from the file: a WAV's RIFF header, an Ogg Vorbis stream through NVorbis.
        internal static AudioClip Load(string path, AudioType type)
        {
            var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            if (type == AudioType.OGGVORBIS)
            {
                using var vorbis = new NVorbis.VorbisReader(path);
                clip.length = (float)vorbis.TotalTime.TotalSeconds;
                return clip;
            }
            using var reader = new BinaryReader(File.OpenRead(path));
            if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("not a RIFF WAVE file");
            int byteRate = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                long next = reader.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    reader.ReadBytes(8);
                    byteRate = reader.ReadInt32();
                }
                else if (id == "data")
                {
                    if (byteRate <= 0) throw new InvalidDataException("WAV data before a valid fmt chunk");
                    clip.length = (float)size / byteRate;
                    return clip;
                }
                reader.BaseStream.Position = next;
            }
            throw new InvalidDataException("WAV file without a data chunk");
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _url;
        private readonly AudioType _type;
        internal AudioClip Clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string url, AudioType type)
        {
            _url = url;
            _type = type;
        }

        // Reads the file that the file URI names; a missing or undecodable file fails with its error text.
        public AsyncOperation SendWebRequest()
        {
            try
            {
                Clip = AudioClip.Load(new Uri(_url).LocalPath, _type);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.result == UnityWebRequest.Result.Success ? www.Clip : null;
    }
}
