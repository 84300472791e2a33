// Stand-in for the Unity engine (namespace UnityEngine): not Unity, a plain replacement with only what src/ and the
// example call. Scene objects get Unity's messages by name (Awake, OnEnable, Start, Update) from a frame loop at
// Application.targetFrameRate; coroutines, Invoke, Resources (files in Resources/ beside the program) and JsonUtility
// work. Nothing is drawn and no sound is played. As in Unity, an exception in a script is logged and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // A live copy of a prefab: new components with their public and [SerializeField] fields copied.
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");

            // Only the root's components are copied, not its child objects, and a field that
            // points at the prefab or its parts still points there in the copy; Unity clones the
            // whole hierarchy and points such references at the clone.
            foreach (Component component in original.components.Where(component => !(component is Transform)))
            {
                Component clone = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));

                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(field => !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField)))))
                {
                    field.SetValue(clone, field.GetValue(component));
                }
            }

            foreach (MonoBehaviour behaviour in copy.GetComponents<MonoBehaviour>())
            {
                behaviour.Awaken();
            }

            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Anything but a GameObject is ignored here, where Unity removes a destroyed
            // component. The object is also taken out at once with no OnDisable or OnDestroy,
            // where Unity waits until the end of the frame and sends both.
            if (!(obj is GameObject gameObject) || gameObject.destroyed)
            {
                return;
            }

            gameObject.destroyed = true;
            GameObject.live.Remove(gameObject);
            gameObject.transform.parent = null;

            foreach (Transform child in gameObject.transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static Object FindObjectOfType(Type type)
        {
            return GameObject.live.SelectMany(gameObject => gameObject.components).FirstOrDefault(type.IsInstanceOfType);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.live.SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        // Stand-in only: a prefab asset, which is in no scene and gets no messages.
        public bool isPrefab
        {
            get => !live.Contains(this);
            set
            {
                if (value)
                {
                    live.Remove(this);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType, true));

            if (Application.running && !isPrefab)
            {
                (component as MonoBehaviour)?.Awaken();
            }

            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public void SendMessage(string methodName)
        {
            if (!GetComponents<MonoBehaviour>().Select(behaviour => behaviour.Call(methodName)).ToList().Contains(true))
            {
                Debug.LogError($"SendMessage {methodName} has no receiver!");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public void SendMessage(string methodName)
        {
            gameObject.SendMessage(methodName);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform Find(string n)
        {
            // Matches direct children by exact name only; Unity's Find also takes a path of names
            // separated by slashes.
            return children.FirstOrDefault(child => child.name == n);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        internal void Awaken()
        {
            Call("Awake");
            Call("OnEnable");
        }

        // Sends one of Unity's messages: the method of that name without parameters, public or not, in this class or a base.
        internal bool Call(string methodName)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);

                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                    return true;
                }
            }
            return false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            return coroutine;
        }

        public void Invoke(string methodName, float time)
        {
            StartCoroutine(CallLater(methodName, time));
        }

        private IEnumerator CallLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Call(methodName);
        }
    }

    public class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private int resumeFrame;
        private float resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
            running.Add(this);
        }

        // Runs to the next yield; a yielded IEnumerator runs nested, null waits a frame, WaitForSeconds its time.
        internal void Step()
        {
            while (routines.Count > 0)
            {
                IEnumerator routine = routines.Peek();

                try
                {
                    if (!routine.MoveNext())
                    {
                        routines.Pop();
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    break;
                }

                if (routine.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }

                resumeFrame = Time.frameCount + 1;
                resumeTime = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0);
                return;
            }

            running.Remove(this);
        }

        internal static void RunDue()
        {
            foreach (Coroutine coroutine in running.ToList())
            {
                if (coroutine.owner.gameObject.destroyed)
                {
                    running.Remove(coroutine);
                }
                else if (Time.frameCount >= coroutine.resumeFrame && Time.time >= coroutine.resumeTime)
                {
                    coroutine.Step();
                }
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }

        /// <summary>
        /// Reads the clock on every access, so it changes within a frame; Unity's Time.time stays
        /// the same for the whole frame.
        /// </summary>
        public static float time => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        internal static bool running;
        private static bool quitting;

        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");

        public static void Quit()
        {
            quitting = true;
        }

        // Stand-in only: loads the scene (Awake and OnEnable of every object built so far), then runs the frame
        // loop: the host's part of each frame, Start, Update, then due coroutines, until Quit.
        public static void Run(Action eachFrame)
        {
            running = true;

            foreach (MonoBehaviour behaviour in GameObject.live.ToList().SelectMany(gameObject => gameObject.GetComponents<MonoBehaviour>()))
            {
                behaviour.Awaken();
            }

            while (!quitting)
            {
                float frameStart = Time.time;
                Time.frameCount++;
                eachFrame();

                List<MonoBehaviour> behaviours = GameObject.live.ToList().SelectMany(gameObject => gameObject.GetComponents<MonoBehaviour>()).ToList();

                foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.started))
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }

                foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.gameObject.destroyed))
                {
                    behaviour.Call("Update");
                }

                Coroutine.RunDue();

                float wait = 1f / (targetFrameRate > 0 ? targetFrameRate : 60) - (Time.time - frameStart);
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception);
        }
    }

    public static class Resources
    {
        // Loads Resources/<path>.* beside the program into a TextAsset or another asset made from the file's text.
        public static T Load<T>(string path) where T : Object
        {
            string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), path + ".*").FirstOrDefault();
            return file == null ? null : (T)Activator.CreateInstance(typeof(T), File.ReadAllText(file));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }

        public TextAsset(string text)
        {
            this.text = text;
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            // Sets public fields and public properties by System.Text.Json rules and leaves
            // private [SerializeField] fields unset; Unity's JsonUtility sets public and
            // [SerializeField] fields and ignores properties.
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    public readonly record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
    }

    public class AudioClip : Object
    {
    }

    // No sound device here: playing does nothing.
    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    public class SerializeField : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration
    }

    /// <summary>
    /// Application.Run does not look for this attribute, so the methods it marks are not called;
    /// Unity runs them at startup.
    /// </summary>
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    /// <summary>
    /// Ignored here: AddComponent does not add the required component, as Unity does.
    /// </summary>
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }
}
