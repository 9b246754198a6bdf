/*
 * Reads, writes and multiplies fields, and invokes methods, by name through reflection. Each
 * lookup is cached per type and member, so later calls only hit a dictionary. Failed lookups are
 * cached as null, and each public method swallows exceptions and returns its fallback or null, so
 * callers get defaults instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ExtremeKnuckle
{
    // Small reflection helpers, cached so steady-state cost is a dictionary lookup.
    public static class R
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        static FieldInfo F(Type t, string name)
        {
            string key = t.FullName + "." + name;
            FieldInfo fi;
            if (fields.TryGetValue(key, out fi)) return fi;
            // Walks up the base types with DeclaredOnly, because private fields of a base class
            // are not returned when searching the derived type; the first declaring type up the
            // chain wins.
            for (Type c = t; c != null && fi == null; c = c.BaseType)
                fi = c.GetField(name, All | BindingFlags.DeclaredOnly);
            // A null result is stored too, so a missing field is searched for only once.
            fields[key] = fi;
            return fi;
        }

        public static T Get<T>(object o, string name, T fallback = default(T))
        {
            if (o == null) return fallback;
            try
            {
                var fi = F(o.GetType(), name);
                if (fi != null)
                {
                    object v = fi.GetValue(o);
                    // A stored value of another type returns the fallback; for example, asking for
                    // a float from an int field does.
                    if (v is T) return (T)v;
                }
            }
            catch { }
            return fallback;
        }

        public static void Set(object o, string name, object value)
        {
            if (o == null) return;
            try { var fi = F(o.GetType(), name); if (fi != null) fi.SetValue(o, value); } catch { }
        }

        // multiply a float field in place
        public static void Mul(object o, string name, float k)
        {
            // A k of 1 returns early, and only float fields change; for example, 10 with k 0.5
            // becomes 5.
            if (o == null || k == 1f) return;
            try
            {
                var fi = F(o.GetType(), name);
                if (fi != null && fi.FieldType == typeof(float))
                    fi.SetValue(o, (float)fi.GetValue(o) * k);
            }
            catch { }
        }

        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) return null;
            Type t = o.GetType();
            // The key includes the argument count, so overloads of different arity are cached
            // separately. Overloads with the same arity resolve to the first one found, searching
            // from the most derived type up, without checking argument types.
            string key = t.FullName + "::" + name + "/" + args.Length;
            MethodInfo mi;
            if (!methods.TryGetValue(key, out mi))
            {
                for (Type c = t; c != null && mi == null; c = c.BaseType)
                    foreach (var m in c.GetMethods(All | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetParameters().Length == args.Length) { mi = m; break; }
                methods[key] = mi;
            }
            // Null is returned for a missing method, a failed invoke and a void method alike.
            try { return mi != null ? mi.Invoke(o, args) : null; }
            catch { return null; }
        }
    }
}
