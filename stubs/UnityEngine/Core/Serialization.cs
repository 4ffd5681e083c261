// Stand-in for the engine's serialized-field rules: which fields Unity keeps, and their scene defaults (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Serialization
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 7;

        static readonly string[] standInAssemblies =
        {
            "UnityEngine", "SteamVR", "Steamworks", "InControl", "WindowsInput", "GoogleVR"
        };

        static readonly Dictionary<Assembly, bool> scriptAssemblies = new Dictionary<Assembly, bool>();
        static readonly Dictionary<Type, FieldInfo[]> plans = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> unitySerializable = new Dictionary<Type, bool>();
        static readonly object gate = new object();

        static bool IsSystemAssembly(Assembly a)
        {
            return a == typeof(object).Assembly || a == typeof(Uri).Assembly || a == typeof(HashSet<int>).Assembly;
        }

        // A script assembly is the game's (or a test's); stand-ins and the framework are not.
        internal static bool IsScriptAssembly(Assembly a)
        {
            lock (gate)
            {
                bool result;
                if (!scriptAssemblies.TryGetValue(a, out result))
                {
                    string n = a.GetName().Name;
                    result = !IsSystemAssembly(a) && !n.StartsWith("UnityEngine", StringComparison.Ordinal) && !n.StartsWith("System", StringComparison.Ordinal)
                        && !n.StartsWith("Microsoft", StringComparison.Ordinal) && n != "mscorlib" && Array.IndexOf(standInAssemblies, n) < 0;
                    scriptAssemblies[a] = result;
                }
                return result;
            }
        }

        internal static bool IsScriptType(Type t)
        {
            return IsScriptAssembly(t.Assembly);
        }

        // The fields Instantiate copies for a type, from the type itself up to (not including) Component.
        internal static FieldInfo[] Plan(Type type)
        {
            lock (gate)
            {
                FieldInfo[] plan;
                if (plans.TryGetValue(type, out plan))
                {
                    return plan;
                }
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type k = type; k != null && k != typeof(Component) && k != typeof(Object) && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
                {
                    bool script = IsScriptType(k);
                    foreach (FieldInfo f in k.GetFields(Declared))
                    {
                        if (f.IsNotSerialized || f.IsLiteral)
                        {
                            continue;
                        }
                        if (script)
                        {
                            if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !IsUnitySerializable(f.FieldType))
                            {
                                continue;
                            }
                        }
                        else if (IsUnkeptCollection(f.FieldType))
                        {
                            continue;
                        }
                        list.Add(f);
                    }
                }
                plan = list.ToArray();
                plans[type] = plan;
                return plan;
            }
        }

        static bool IsList(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        }

        // Dictionaries, sets, queues and the like are never serialized.
        static bool IsUnkeptCollection(Type t)
        {
            return !t.IsArray && !IsList(t) && t != typeof(string) && IsSystemAssembly(t.Assembly) && typeof(IEnumerable).IsAssignableFrom(t);
        }

        static bool IsSerializableClassOrStruct(Type t)
        {
            return !IsSystemAssembly(t.Assembly) && !t.IsAbstract && !t.IsInterface && !t.IsGenericTypeDefinition
                && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        // Values that get a new instance when filled or copied: script [Serializable] classes and structs,
        // and engine classes that are not Objects (AnimationCurve...); engine structs are plain values.
        static readonly Dictionary<Type, bool> deepTypes = new Dictionary<Type, bool>();

        static bool IsDeepType(Type t)
        {
            lock (gate)
            {
                bool result;
                if (!deepTypes.TryGetValue(t, out result))
                {
                    result = ComputeDeep(t);
                    deepTypes[t] = result;
                }
                return result;
            }
        }

        static bool ComputeDeep(Type t)
        {
            if (IsSystemAssembly(t.Assembly) || typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum)
            {
                return false;
            }
            if (IsScriptType(t))
            {
                return IsSerializableClassOrStruct(t);
            }
            return !t.IsValueType && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
                && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        // Unity's rule for script fields.
        internal static bool IsUnitySerializable(Type t)
        {
            lock (gate)
            {
                bool result;
                if (unitySerializable.TryGetValue(t, out result))
                {
                    return result;
                }
                unitySerializable[t] = false;
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                {
                    result = true;
                }
                else if (t.IsArray)
                {
                    Type e = t.GetElementType();
                    result = t.GetArrayRank() == 1 && !e.IsArray && !IsList(e) && IsUnitySerializable(e);
                }
                else if (IsList(t))
                {
                    Type e = t.GetGenericArguments()[0];
                    result = !e.IsArray && !IsList(e) && IsUnitySerializable(e);
                }
                else if (IsSystemAssembly(t.Assembly))
                {
                    result = false;
                }
                else if (!IsScriptType(t))
                {
                    // Engine structs (Vector3, Color, LayerMask...) and engine classes (AnimationCurve...).
                    result = !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t);
                }
                else
                {
                    result = IsSerializableClassOrStruct(t);
                }
                unitySerializable[t] = result;
                return result;
            }
        }

        // Gives a new script component what a scene object gets from the serializer: empty arrays and
        // lists, "" strings and new instances of [Serializable] classes where the field is null.
        internal static void FillDefaults(object target)
        {
            FillObject(target, 0);
        }

        static void FillObject(object target, int depth)
        {
            foreach (FieldInfo f in Plan(target.GetType()))
            {
                if (!IsScriptType(f.DeclaringType))
                {
                    continue;
                }
                object value = f.GetValue(target);
                object filled = Fill(value, f.FieldType, depth);
                if (!ReferenceEquals(filled, value) || (filled != null && filled.GetType().IsValueType))
                {
                    f.SetValue(target, filled);
                }
            }
        }

        static object Fill(object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                return value ?? "";
            }
            if (type.IsArray)
            {
                return value ?? Array.CreateInstance(type.GetElementType(), 0);
            }
            if (IsList(type))
            {
                return value ?? Activator.CreateInstance(type);
            }
            if (!IsDeepType(type))
            {
                return value;
            }
            // Filling stops here without any warning, so null fields nested deeper than depth 7
            // stay null; Unity's serializer stops at depth 10 and logs a warning when a type nests
            // past that.
            if (depth >= MaxDepth)
            {
                return value;
            }
            if (value == null)
            {
                value = NewInstance(type);
            }
            if (value != null)
            {
                FillObject(value, depth + 1);
            }
            return value;
        }

        internal static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        // Instantiate's copy of one value: references inside the copied hierarchy point at their clones,
        // arrays and lists are new, [Serializable] class instances are deep copies.
        internal static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                return null;
            }
            Object o = value as Object;
            if (o != null)
            {
                Object clone;
                return map.TryGetValue(o, out clone) ? clone : o;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal))
            {
                return value;
            }
            if (t.IsArray)
            {
                Array src = (Array)value;
                if (src.Rank != 1)
                {
                    return src.Clone();
                }
                Array dst = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    dst.SetValue(Copy(src.GetValue(i), map, depth), i);
                }
                return dst;
            }
            if (IsList(t))
            {
                IList src = (IList)value;
                IList dst = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object item in src)
                {
                    dst.Add(Copy(item, map, depth));
                }
                return dst;
            }
            if (!IsDeepType(t) || depth >= 10)
            {
                return value;
            }
            object copy = t.IsValueType ? value : NewInstance(t);
            if (copy == null)
            {
                return value;
            }
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in Plan(src.GetType()))
            {
                object value = f.GetValue(src);
                object held = f.GetValue(dst);
                // As Unity's serializer does, a [Serializable] class instance that the field already holds (from
                // its initializer) is kept and filled, so its unserialized private fields keep their values.
                if (value != null && held != null && held.GetType() == value.GetType() && !ReferenceEquals(held, value)
                    && !held.GetType().IsValueType && IsDeepType(held.GetType()) && depth < 10)
                {
                    CopyFields(value, held, map, depth + 1);
                    continue;
                }
                f.SetValue(dst, Copy(value, map, depth));
            }
        }
    }
}
