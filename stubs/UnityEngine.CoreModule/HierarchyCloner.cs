// Stand-in for the engine's object cloning behind Object.Instantiate: the GameObject hierarchy
// is rebuilt with new components whose fields (every field of the type chain not marked
// [NonSerialized]) are copied; references to objects inside the cloned hierarchy are remapped to
// their clones, also inside arrays, lists and plain IL2CPP objects, which are copied too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    internal static class HierarchyCloner
    {
        private const BindingFlags InstanceFields =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent)
        {
            // Only GameObjects and components can be cloned here, while Unity's Instantiate also
            // copies other objects such as materials and meshes. A null original throws
            // NullReferenceException from GetType here; Unity throws ArgumentException.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException($"Instantiate of {original.GetType().Name} is not supported here.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Object From, Object To)>();
            GameObject root = Build(source, map, pairs);
            foreach ((Object from, Object to) in pairs) CopyFields(from, to, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParentRaw(parent);
            EngineLoop.RefreshTree(root);
            return (Object)map[original];
        }

        private static GameObject Build(GameObject source, Dictionary<object, object> map, List<(Object, Object)> pairs)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform);
            map[source] = clone;
            pairs.Add((source, clone));
            map[source.transform] = clone.transform;
            pairs.Add((source.transform, clone.transform));
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), nonPublic: true);
                clone.Attach(copy);
                map[component] = copy;
                pairs.Add((component, copy));
            }
            foreach (Transform child in source.transform.m_Children)
                Build(child.gameObject, map, pairs).transform.SetParentRaw(clone.transform);
            return clone;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != typeof(Il2CppObjectBase) && type != null; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(InstanceFields))
                    if (!field.IsDefined(typeof(NonSerializedAttribute), false))
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            switch (value)
            {
                case Object or string or ValueType or Delegate:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    map[value] = copy;
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    map[value] = copy;
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
                case Il2CppObjectBase when IsArrayWrapper(value.GetType()):
                {
                    var items = new ArrayList();
                    foreach (object item in (IEnumerable)value) items.Add(CopyValue(item, map));
                    Type element = value.GetType().GetProperty("Length")!.DeclaringType!.GetGenericArguments()[0];
                    var copy = Activator.CreateInstance(value.GetType(), items.ToArray(element));
                    map[value] = copy;
                    return copy;
                }
                case Il2CppObjectBase:
                {
                    object copy;
                    try { copy = Activator.CreateInstance(value.GetType(), nonPublic: true); }
                    catch (MissingMethodException) { return value; }
                    map[value] = copy;
                    CopyFields(value, copy, map);
                    return copy;
                }
                default:
                    return value;
            }
        }

        private static bool IsArrayWrapper(Type type)
        {
            for (; type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<>))
                    return true;
            return false;
        }
    }
}
