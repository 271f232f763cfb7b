/*
 * Stand-in for Unity (not the engine): game objects with components, Awake on activation,
 * coroutines resumed by a frame step that the host calls once a frame, and the small services
 * (Debug, Application, PlayerPrefs, JsonUtility) that the SDK calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Video;

namespace UnityEngine
{
    public class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        /// <summary>
        /// Memory is managed here, so nothing is released.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }

        protected virtual Object Clone()
        {
            return (Object)MemberwiseClone();
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// On an active object the new component's Awake runs at once, as in Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
            {
                Awake(component);
            }
            return component;
        }

        /// <summary>
        /// T may be an interface that a component implements.
        /// </summary>
        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Activating calls Awake on each component that has not had it yet, so a host can fill
        /// [SerializeField] fields on an inactive object first, as a scene does.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (Component component in components.ToArray())
                {
                    Awake(component);
                }
            }
        }

        static void Awake(Component component)
        {
            if (component.isAwake)
            {
                return;
            }
            component.isAwake = true;
            MethodInfo awake = component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            awake?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        internal bool isAwake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine at once up to its first yield; Frame.Step resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Frame.Start(routine);
        }
    }

    /// <summary>
    /// Without parents, the local values are the world values.
    /// </summary>
    public class Transform : Component
    {
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => localPosition;
            set => localPosition = value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return localPosition + TransformVector(point);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return localRotation * Vector3.Scale(localScale, vector);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class AsyncOperation : YieldInstruction
    {
        public abstract bool isDone { get; }
        public abstract float progress { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal object waitingFor;
        internal double resumeAt;
        internal bool isDone;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }
    }

    /// <summary>
    /// The host's frame loop: Step advances the clock by one video frame, moves playing
    /// VideoPlayers on, then resumes the coroutines whose wait is over.
    /// </summary>
    public static class Frame
    {
        public const double DeltaTime = 1.0 / VideoPlayer.FrameRate;

        static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>
        /// Seconds on the stand-in's clock.
        /// </summary>
        public static double Time { get; private set; }

        public static void Step()
        {
            Time += DeltaTime;
            foreach (VideoPlayer player in VideoPlayer.players.ToArray())
            {
                player.Tick();
            }
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (IsReady(coroutine))
                {
                    Resume(coroutine);
                }
            }
            running.RemoveAll(coroutine => coroutine.isDone);
        }

        internal static Coroutine Start(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Resume(coroutine);
            if (!coroutine.isDone)
            {
                running.Add(coroutine);
            }
            return coroutine;
        }

        static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.waitingFor)
            {
                case Coroutine inner:
                    return inner.isDone;
                case AsyncOperation operation:
                    return operation.isDone;
                case WaitForSeconds _:
                    return Time >= coroutine.resumeAt;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A nested IEnumerator starts as a coroutine of its own and is waited for; as in Unity, an
        /// exception is logged and ends the coroutine.
        /// </summary>
        static void Resume(Coroutine coroutine)
        {
            while (true)
            {
                try
                {
                    if (!coroutine.routine.MoveNext())
                    {
                        coroutine.isDone = true;
                        return;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    coroutine.isDone = true;
                    return;
                }
                object current = coroutine.routine.Current;
                if (current is IEnumerator nested)
                {
                    current = Start(nested);
                }
                if (current is WaitForSeconds wait)
                {
                    coroutine.resumeAt = Time + wait.seconds;
                }
                coroutine.waitingFor = current;
                if (!(current is Coroutine inner && inner.isDone))
                {
                    return;
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        Android = 11
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "DorvaRa", "persistent");
        public static string streamingAssetsPath { get; set; } = Path.Combine(Path.GetTempPath(), "DorvaRa", "StreamingAssets");
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    /// <summary>
    /// Kept in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            return strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            strings[key] = value;
        }

        public static void DeleteKey(string key)
        {
            strings.Remove(key);
        }
    }

    /// <summary>
    /// Handed on to Newtonsoft.Json with Unity's rules: public instance fields only, [NonSerialized]
    /// left out, field initialisers kept for absent keys.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T FromJson<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, settings);
        }

        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return objectType.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(field => !field.IsDefined(typeof(NonSerializedAttribute), false))
                    .Cast<MemberInfo>()
                    .ToList();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }
}
