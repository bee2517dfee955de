using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace GameHost
{
    /// <summary>Does what the engine and its scenes would do: registers the scenes, runs the frames, obeys commands.</summary>
    public class Host
    {
        public const float FrameTime = 1f / 60f;
        readonly bool paced;
        public TextWriter Out { get; set; } = Console.Out;

        public Host(bool paced) { this.paced = paced; }

        /// <summary>Registers the scenes, runs [RuntimeInitializeOnLoadMethod] as Unity does, and loads the first scene.</summary>
        public void Boot(string[] args)
        {
            Scenes.Options = args;
            Scenes.Register();
            RunInitializers(t => t != RuntimeInitializeLoadType.AfterSceneLoad);
            SceneManager.LoadNow("Login");
            RunInitializers(t => t == RuntimeInitializeLoadType.AfterSceneLoad);
            Frame();
        }

        static void RunInitializers(Func<RuntimeInitializeLoadType, bool> when)
        {
            foreach (Type type in typeof(SceneSwitcher).Assembly.GetTypes())
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && when(attr.loadType)) m.Invoke(null, null);
                }
        }

        public void Frame()
        {
            EngineLoop.Frame(FrameTime);
            if (paced) Thread.Sleep((int)(FrameTime * 1000));
        }

        /// <summary>Runs the game for that many seconds of game time.</summary>
        public void Wait(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Frame();
        }

        /// <summary>Runs frames until the condition holds, at most the timeout both in real time (web requests answer in
        /// real time) and in game time (a slow machine runs fewer frames a second).</summary>
        public bool RunUntil(Func<bool> condition, float timeoutSeconds = 10f)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            float gameEnd = Time.time + timeoutSeconds;
            while (!condition())
            {
                if (DateTime.UtcNow > end && Time.time > gameEnd) return false;
                Frame();
                if (!paced) Thread.Sleep(1);
            }
            return true;
        }

        public void RunConsole(TextReader input)
        {
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new Thread(() => { string l; while ((l = input.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!Application.QuitRequested)
            {
                if (lines.TryTake(out string line))
                {
                    if (!Execute(line)) break;
                }
                else if (lines.IsCompleted) break;
                else Frame();
            }
        }

        /// <summary>Runs one typed command; false for quit.</summary>
        public bool Execute(string line)
        {
            string[] words = Split(line);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            try
            {
                switch (words[0])
                {
                    case "quit": return false;
                    case "wait": Wait(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "type": Type(words[1], string.Join(" ", words.Skip(2))); break;
                    case "click": Click(words[1]); break;
                    case "call": Out.WriteLine("=> " + Format(Call(words[1], words[2], words.Skip(3).ToArray()))); break;
                    case "key": Key(words[1], words.Length > 2 ? words[2] : "tap"); break;
                    case "axis": Input.SetAxis(words[1], float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture)); break;
                    case "action": Action(words[1], words[2]); break;
                    case "connect": Out.WriteLine("Client " + Unity.Netcode.NetworkManager.Singleton.ConnectFakeClient() + " connected"); break;
                    case "disconnect": Unity.Netcode.NetworkManager.Singleton.DisconnectFakeClient(ulong.Parse(words[1])); break;
                    case "show": Out.Write(words.Length > 1 ? ShowTexts(words[1]) : ShowScenes()); break;
                    default: Out.WriteLine("Unknown command: " + words[0]); break;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Out.WriteLine("Command failed: " + (ex is TargetInvocationException t ? t.InnerException : ex).Message);
            }
            // One frame for the command, and one more so that a scene it loaded has started, as a player would see it.
            Frame();
            Frame();
            return true;
        }

        static string[] Split(string line)
            => System.Text.RegularExpressions.Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        public static GameObject Find(string path) => GameObject.Find(path) ?? throw new ArgumentException("No active object at " + path);

        public void Type(string path, string text)
        {
            GameObject go = Find(path);
            if (go.TryGetComponent(out TMP_InputField tmp)) { tmp.text = text; tmp.onEndEdit.Invoke(text); }
            else throw new ArgumentException(path + " is not an input field");
        }

        public void Click(string path)
        {
            Button button = Find(path).GetComponent<Button>() ?? throw new ArgumentException(path + " is not a button");
            if (button.IsActive() && button.IsInteractable()) button.onClick.Invoke();
            else Out.WriteLine(path + " is not interactable");
        }

        void Key(string name, string how)
        {
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            if (how == "tap") Input.TapKey(key);
            else Input.SetKey(key, how == "down");
        }

        /// <summary>Feeds an Input System action: a number, or a Vector2 as x,y.</summary>
        static void Action(string name, string value)
        {
            float[] v = value.Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            UnityEngine.InputSystem.InputActionFeed.Set(name, v.Length == 2 ? new Vector2(v[0], v[1]) : (object)v[0]);
        }

        /// <summary>Calls a public method of a component, as a UI event would, or one of its RPCs (private ones too), as the
        /// message arriving would, with the typed arguments.</summary>
        public object Call(string path, string target, params string[] args)
        {
            string[] parts = target.Split('.');
            Component component = Find(path).GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == parts[0])
                ?? throw new ArgumentException("No " + parts[0] + " on " + path);
            MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == parts[1] && m.GetParameters().Length == args.Length && (m.IsPublic || m.IsDefined(typeof(Unity.Netcode.RpcAttribute), true)))
                ?? throw new ArgumentException("No method " + target + " taking " + args.Length + " arguments");
            object[] values = method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType, component)).ToArray();
            object result = method.Invoke(component, values);
            if (result is IEnumerator routine && component is MonoBehaviour mb) mb.StartCoroutine(routine);
            return result;
        }

        /// <summary>A typed argument; NAME[i] is item i of the component's list field NAME, a component (a Transform...) is given by its object's path,
        /// and a number for an object is an int.</summary>
        static object Convert(string text, Type type, Component component)
        {
            var item = System.Text.RegularExpressions.Regex.Match(text, @"^(\w+)\[(\d+)\]$");
            if (item.Success && !type.IsValueType && type != typeof(string))
                return ((IList)component.GetType().GetField(item.Groups[1].Value).GetValue(component))[int.Parse(item.Groups[2].Value)];
            if (type == typeof(object)) return int.TryParse(text, out int number) ? number : text;
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                float[] v = text.Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(v[0], v[1], v[2]);
            }
            if (type.IsGenericType || type.IsArray)
                return JsonConvert.DeserializeObject("[" + text + "]", type);
            if (typeof(Component).IsAssignableFrom(type)) return Find(text).GetComponent(type);
            if (!type.IsPrimitive) return JsonConvert.DeserializeObject(text, type);
            return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Format(object value)
        {
            if (value == null || value is IEnumerator) return "(nothing)";
            if (value is string || value.GetType().IsPrimitive) return value.ToString();
            if (value.GetType().IsValueType && value.GetType().Assembly == typeof(Vector3).Assembly) return value.ToString();
            try { return JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }); }
            catch (JsonException) { return value.ToString(); }
        }

        public static string ShowScenes()
        {
            var text = new System.Text.StringBuilder();
            Scene active = SceneManager.GetActiveScene();
            text.AppendLine("Loaded scenes: " + string.Join(", ", Enumerable.Range(0, SceneManager.sceneCount)
                .Select(i => SceneManager.GetSceneAt(i)).Select(s => s.name + (s == active ? " (active)" : ""))));
            for (int i = 0; i < SceneManager.sceneCount; i++) AppendRoots(text, SceneManager.GetSceneAt(i).name, SceneManager.GetSceneAt(i).GetRootGameObjects());
            GameObject kept = EngineLoop.SceneObjects().FirstOrDefault(g => g.scene.name == "DontDestroyOnLoad");
            if (kept != null) AppendRoots(text, "DontDestroyOnLoad", kept.scene.GetRootGameObjects());
            string[] onScreen = FenmeVio.Shared.Debugging.OnScreenDebug.Lines.ToArray();
            if (onScreen.Length > 0) text.AppendLine("[OnScreenDebug]\n  " + string.Join("\n  ", onScreen));
            return text.ToString();
        }

        static void AppendRoots(System.Text.StringBuilder text, string scene, GameObject[] roots)
        {
            text.AppendLine("[" + scene + "]");
            foreach (GameObject root in roots.Where(r => (r.hideFlags & HideFlags.HideInHierarchy) == 0)) AppendTree(text, root.transform, 1);
        }

        static void AppendTree(System.Text.StringBuilder text, Transform t, int depth)
        {
            string comps = string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            text.AppendLine(new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + (comps == "" ? "" : " [" + comps + "]"));
            foreach (Transform child in t) AppendTree(text, child, depth + 1);
        }

        /// <summary>The texts and input fields under a path, as a player would read them.</summary>
        public static string ShowTexts(string path)
        {
            var text = new System.Text.StringBuilder();
            foreach (Component c in Find(path).GetComponentsInChildren<Component>())
            {
                string value = c is TMP_Text t ? t.text : c is Text ut ? ut.text : c is TextMesh m ? m.text : c is TMP_InputField f ? "[" + f.text + "]" : null;
                if (value != null) text.AppendLine(c.name + ": " + value);
            }
            return text.ToString();
        }
    }
}
