// The scenario runner: one game action a line (see README), each in a frame of its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Host
{
    public class ScenarioError : Exception { public ScenarioError(string m) : base(m) { } }

    public partial class Scenario
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly Dictionary<string, GameObject> labels = new Dictionary<string, GameObject>();
        readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
        WKAssetDatabase Db => CL_AssetManager.database;

        public int Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                List<string> words = Split(line);
                if (words.Count == 0) continue;
                Console.WriteLine("> " + line.Trim());
                Engine.BeginFrame(0f);
                try { Do(words[0], words.Skip(1).ToArray()); }
                catch (ScenarioError e) { Console.WriteLine("cannot read: " + e.Message); return 1; }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    Console.WriteLine("! " + e.GetType().Name + ": " + e.Message);
                }
                Engine.EndFrame();
                AfterFrame?.Invoke();
                AfterFrame = null;
            }
            return 0;
        }

        /// <summary>Printing that waits for the end of the command's frame.</summary>
        Action AfterFrame;

        static List<string> Split(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == '#' && !quoted) break;
                if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }

        void Do(string verb, string[] a)
        {
            switch (verb)
            {
                case "seed": UnityEngine.Random.InitState(int.Parse(a[0], Inv)); break;
                case "frames":
                    int n = int.Parse(a[0], Inv);
                    float dt = a.Length > 1 ? float.Parse(a[1], Inv) : 0.02f;
                    for (int i = 0; i < n; i++) { Engine.EndFrame(); Engine.BeginFrame(dt); Engine.Update(); }
                    break;
                case "show": Show(a[0]); break;
                case "set": Set(a[0], a[1], a[2]); break;
                case "call": Call(a[0], a[1], a.Skip(2).ToArray()); break;
                case "gui": foreach (string text in Engine.OnGUI()) Console.WriteLine("gui: " + text); break;
                case "count":
                    int count = Engine.all.OfType<GameObject>().Count(g => g.InScene && g.activeInHierarchy && g.name.Replace("(Clone)", "") == a[0]);
                    Console.WriteLine("count " + a[0] + " = " + count);
                    break;
                default: DoGame(verb, a); break;
            }
        }

        // ---- targets

        /// <summary>player, game, a label or an asset's name; null for "-" (static).</summary>
        object Target(string name)
        {
            if (name == "-") return null;
            if (name == "player") return ENT_Player.GetPlayer()?.gameObject ?? throw new InvalidOperationException("no player: start a run first");
            if (name == "game") return CL_GameManager.gMan?.gameObject ?? throw new InvalidOperationException("no game manager: start a run first");
            if (labels.TryGetValue(name, out GameObject g)) return g;
            if (assets.TryGetValue(name, out UnityEngine.Object o)) return o;
            int dot = name.IndexOf('.');
            if (dot > 0) return name.Substring(dot + 1).Split('.').Aggregate(Target(name.Substring(0, dot)), GetMember);
            GameObject named = Engine.SceneRoots().SelectMany(r => r.GetComponentsInChildren<Transform>(false)).Select(t => t.gameObject).FirstOrDefault(x => x.name == name);
            if (named != null) return named;
            throw new ScenarioError("unknown label or asset '" + name + "'");
        }

        static Type FindType(string name)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(name, false) ?? asm.GetTypes().FirstOrDefault(x => x.Name == name || x.FullName.Replace('+', '.') == name);
                if (t != null) return t;
            }
            throw new ScenarioError("unknown type '" + name + "'");
        }

        /// <summary>The object of that type that the target stands for.</summary>
        static object As(object target, Type t)
        {
            if (target == null || t.IsInstanceOfType(target)) return target;
            if (target is GameObject g) return g.GetComponent(t) ?? throw new InvalidOperationException(g.name + " has no " + t.Name);
            throw new InvalidOperationException(target + " is no " + t.Name);
        }

        object Convert(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(float)) return float.Parse(text, Inv);
            if (t == typeof(int)) return int.Parse(text, Inv);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(Vector3)) { float[] v = text.Split(',').Select(x => float.Parse(x, Inv)).ToArray(); return new Vector3(v[0], v[1], v[2]); }
            if (text == "null") return null;
            if (typeof(UnityEngine.Object).IsAssignableFrom(t) || t == typeof(object)) return As(Target(text), t);
            throw new ScenarioError("cannot make a " + t.Name + " of '" + text + "'");
        }

        void Call(string target, string typeMethod, string[] args)
        {
            int dot = typeMethod.LastIndexOf('.');
            Type t = FindType(typeMethod.Substring(0, dot));
            string name = typeMethod.Substring(dot + 1);
            MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length)
                ?? throw new ScenarioError("no method " + typeMethod + " taking " + args.Length + " arguments");
            object self = m.IsStatic ? null : As(Target(target), t);
            object[] values = m.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
            object result = m.Invoke(self, values);
            Console.WriteLine("= " + (m.ReturnType == typeof(void) ? "done" : Format(result, 0)));
        }

        // ---- set and show

        static MemberInfo Member(Type t, string name)
        {
            for (Type k = t; k != null; k = k.BaseType)
            {
                MemberInfo m = (MemberInfo)k.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    ?? k.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>An index one past the end of a list adds a new element there (as in SetMember).</summary>
        static object GetMember(object o, string name)
        {
            if (int.TryParse(name, out int i))
            {
                if (o is IList list && !list.IsFixedSize && i == list.Count) list.Add(Activator.CreateInstance(o.GetType().GetGenericArguments()[0]));
                return ((IList)o)[i];
            }
            MemberInfo m = Member(o.GetType(), name) ?? throw new ScenarioError("no field " + name + " on " + o.GetType().Name);
            return m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        }

        void SetMember(object o, string name, object value)
        {
            if (int.TryParse(name, out int i))
            {
                var list = (IList)o;
                if (!list.IsFixedSize && i == list.Count) list.Add(value); else list[i] = value;
                return;
            }
            MemberInfo m = Member(o.GetType(), name);
            if (m is FieldInfo f) f.SetValue(o, value); else ((PropertyInfo)m).SetValue(o, value);
        }

        Type MemberType(object o, string name)
        {
            if (int.TryParse(name, out _)) { Type lt = o.GetType(); return lt.IsArray ? lt.GetElementType() : lt.GetGenericArguments()[0]; }
            MemberInfo m = Member(o.GetType(), name);
            return m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        }

        /// <summary>Sets the value at the end of the path; structs on the way are written back.</summary>
        object SetPath(object o, string[] path, int i, string value)
        {
            if (i == path.Length - 1) SetMember(o, path[i], Convert(value, MemberType(o, path[i])));
            else
            {
                object inner = GetMember(o, path[i]);
                object changed = SetPath(inner, path, i + 1, value);
                if (inner != null && inner.GetType().IsValueType) SetMember(o, path[i], changed);
            }
            return o;
        }

        void Set(string target, string path, string value)
        {
            object t = Target(target);
            string[] parts = path.Split('.');
            object owner = t;
            if (t is GameObject g)
                owner = g.components.Cast<object>().FirstOrDefault(c => Member(c.GetType(), parts[0]) != null)
                    ?? throw new ScenarioError("no component of " + target + " has " + parts[0]);
            SetPath(owner, parts, 0, value);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k.Assembly != typeof(UnityEngine.Object).Assembly && k != typeof(object); k = k.BaseType)
                list.InsertRange(0, k.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            return list.Where(f => !f.Name.Contains("<"));
        }

        static string Format(object v, int depth)
        {
            switch (v)
            {
                case null: return "null";
                case UnityEngine.Object o: return o == null ? "null" : o.name;
                case string s: return s;
                case float f: return f.ToString("0.###", Inv);
                case bool b: return b ? "true" : "false";
                case IEnumerable e when depth < 1: return "[" + string.Join(", ", e.Cast<object>().Select(x => Format(x, depth + 1))) + "]";
                case IEnumerable _: return "[...]";
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.Namespace == "UnityEngine" || depth >= 2) return System.Convert.ToString(v, Inv);
            return "{" + string.Join(", ", Fields(t).Select(f => f.Name + "=" + Format(f.GetValue(v), depth + 1))) + "}";
        }

        void Show(string target)
        {
            object t = Target(target);
            IEnumerable<object> parts = t is GameObject g ? g.components.Where(c => !(c is Transform)).Cast<object>() : new[] { t };
            if (t is GameObject go) Console.WriteLine(target + ".position = " + go.transform.position + (go.activeInHierarchy ? "" : " (inactive)"));
            foreach (object c in parts)
                foreach (FieldInfo f in Fields(c.GetType()))
                    Console.WriteLine(target + "." + c.GetType().Name + "." + f.Name + " = " + Format(f.GetValue(c), 0));
            if (target == "game") ShowGame();
        }
    }
}
