// Stand-in for Unity's engine: Debug, JsonUtility, Application, Resources, WWW, small components, scenes, VR and Android.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Debug
    {
        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        /// <summary>
        /// Writes plain text to standard output, with warnings and errors marked only by a prefix,
        /// rather than typed entries in Unity's console and log.
        /// </summary>
        public static void Log(object message)
        {
            Console.Out.WriteLine(Text(message));
        }

        public static void LogWarning(object message)
        {
            Console.Out.WriteLine("[warning] " + Text(message));
        }

        public static void LogError(object message)
        {
            Console.Out.WriteLine("[error] " + Text(message));
        }
    }

    public static class JsonUtility
    {
        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new Stack<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Push(t);
                var members = new List<MemberInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly) members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                Type type = p.PropertyType;
                if (type == typeof(string) || type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    p.ValueProvider = new NullAsEmpty(p.ValueProvider, type);
                }
                return p;
            }
        }

        private sealed class NullAsEmpty : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public NullAsEmpty(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public object GetValue(object target)
            {
                object v = inner.GetValue(target);
                if (v != null) return v;
                if (type == typeof(string)) return "";
                return type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type);
            }

            public void SetValue(object target, object value)
            {
                inner.SetValue(target, value);
            }
        }

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.None,
        };

        /// <summary>
        /// Json.NET also reads a top-level JSON array here, which Unity's JsonUtility rejects.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer,
        IPhonePlayer,
        Android,
    }

    public static class Application
    {
        /// <summary>
        /// Chooses a desktop player value from the host OS, so this never reports an editor or
        /// mobile platform as Unity can.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isMobilePlatform => false;

        /// <summary>
        /// Only sets Engine.QuitRequested, while Unity's Quit closes the player.
        /// </summary>
        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }

    public class Texture : Object
    {
    }

    public class Sprite : Object
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Ignores the path and returns a new empty T, never null, while Unity loads the named
        /// asset or gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            if (asset is GameObject go) go.isPrefab = true;
            return asset;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation { isDone = true };
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(CultureInfo.InvariantCulture));
        }
    }

    public class WWW
    {
        private static readonly HttpClient client = new HttpClient();
        private volatile bool done;
        private string m_error;
        private string m_text;

        public WWW(string url)
        {
            Fetch(() => client.GetAsync(url));
        }

        public WWW(string url, WWWForm form)
        {
            Fetch(() => client.PostAsync(url, new FormUrlEncodedContent(form.fields)));
        }

        public bool isDone => done;

        public string error => done ? m_error : null;

        public string text => done ? m_text : "";

        private void Fetch(Func<Task<HttpResponseMessage>> send)
        {
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage response = await send())
                    {
                        m_text = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode) m_error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    m_text = "";
                    m_error = e.Message;
                }
                done = true;
            });
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        /// <summary>
        /// Only records the value, and no animator state changes as it would in Unity.
        /// </summary>
        public void SetBool(string name, bool value)
        {
            bools[name] = value;
        }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";

        public int fontSize { get; set; }

        public bool richText { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        internal virtual bool Contains(Vector3 point)
        {
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Tests an axis-aligned box at the world position plus center, ignoring rotation and
        /// scale, which Unity's BoxCollider follows.
        /// </summary>
        internal override bool Contains(Vector3 point)
        {
            Vector3 c = transform.position + center;
            return Math.Abs(point.x - c.x) <= size.x / 2 && Math.Abs(point.y - c.y) <= size.y / 2 && Math.Abs(point.z - c.z) <= size.z / 2;
        }
    }

    public class AndroidJavaObject
    {
        public AndroidJavaObject(string className, params object[] args)
        {
            throw new NotSupportedException("Android Java calls are only available on Android: " + className);
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            throw new NotSupportedException("Android Java calls are only available on Android");
        }

        public void Call(string methodName, params object[] args)
        {
            throw new NotSupportedException("Android Java calls are only available on Android");
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = Engine.ActiveSceneIndex };
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            var op = new AsyncOperation();
            Engine.QueueLoad(sceneBuildIndex, op);
            return op;
        }
    }
}

namespace UnityEngine.VR
{
    public static class VRSettings
    {
        public static bool enabled { get; set; }

        public static string loadedDeviceName { get; private set; } = "";

        /// <summary>
        /// Takes effect at once, while Unity loads the device at the start of the next frame.
        /// </summary>
        public static void LoadDeviceByName(string deviceName)
        {
            loadedDeviceName = deviceName;
        }

        internal static void Reset()
        {
            enabled = false;
            loadedDeviceName = "";
        }
    }

    public static class InputTracking
    {
        /// <summary>
        /// Only counts calls, and no tracking pose is reset as in Unity.
        /// </summary>
        public static void Recenter()
        {
            Engine.RecenterCount++;
        }
    }
}
