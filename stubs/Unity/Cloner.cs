// Stand-in for Unity's Instantiate (no such class in Unity): copies a GameObject tree with its
// components, or a ScriptableObject, by Unity's serialisation rules. Public and [SerializeField]
// fields are copied; serializable classes, structs, arrays and lists are copied deeply; references
// to objects inside the copied tree point at their copies, and other object references are kept.
// Fields of other types keep the value the constructor gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly object Skip = new object();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is Component component)
            {
                GameObject copy = (GameObject)Clone(component.gameObject, parent, worldPositionStays, position, rotation);
                return copy.Components[component.gameObject.Components.IndexOf(component)];
            }
            if (!(original is GameObject source))
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                asset.name = original.name + "(Clone)";
                Engine.SendMessage(asset, "Awake");
                return asset;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                    if (from is Behaviour behaviour)
                    {
                        ((Behaviour)pair.Value).enabled = behaviour.enabled;
                    }
                }
            }
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent != null)
            {
                t.Link(parent);
                if (worldPositionStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
            }
            else
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            if (root.activeInHierarchy)
            {
                Engine.Wake(root);
            }
            return root;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform from = source.transform;
            Transform to = (Transform)Activator.CreateInstance(from.GetType(), true);
            var copy = new GameObject(source.name, to);
            copy.layer = source.layer;
            copy.SetActiveQuietly(source.activeSelf);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform rect)
            {
                var toRect = (RectTransform)to;
                toRect.anchorMin = rect.anchorMin;
                toRect.anchorMax = rect.anchorMax;
                toRect.pivot = rect.pivot;
                toRect.anchoredPosition = rect.anchoredPosition;
                toRect.sizeDelta = rect.sizeDelta;
            }
            map[source] = copy;
            map[from] = to;
            for (int i = 1; i < source.Components.Count; i++)
            {
                Component part = source.Components[i];
                var partCopy = (Component)Activator.CreateInstance(part.GetType(), true);
                copy.Attach(partCopy);
                map[part] = partCopy;
            }
            foreach (Transform child in from.Children)
            {
                CopyTree(child.gameObject, map).transform.Link(to);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field))
                    {
                        continue;
                    }
                    object value = CopyValue(field.GetValue(from), field.FieldType, map, 0);
                    if (value != Skip)
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsNotSerialized)
            {
                return false;
            }
            return field.IsPublic || field.IsDefined(typeof(SerializeField));
        }

        private static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (typeof(Delegate).IsAssignableFrom(type) || depth > 10)
            {
                return Skip;
            }
            // Null stays null here, whereas Unity's serializer gives a null field of a
            // serializable class or array a new empty instance when it copies; it keeps null only
            // for object references.
            if (value == null)
            {
                return null;
            }
            if (value is Object reference)
            {
                return map.TryGetValue(reference, out Object copy) ? copy : reference;
            }
            Type actual = value.GetType();
            if (actual.IsPrimitive || actual.IsEnum || value is string)
            {
                return value;
            }
            if (value is Array array)
            {
                Type element = actual.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = CopyValue(array.GetValue(i), element, map, depth + 1);
                    copy.SetValue(item == Skip ? null : item, i);
                }
                return copy;
            }
            if (actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = actual.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(actual);
                foreach (object item in (IList)value)
                {
                    object itemCopy = CopyValue(item, element, map, depth + 1);
                    copy.Add(itemCopy == Skip ? null : itemCopy);
                }
                return copy;
            }
            if (actual.IsValueType)
            {
                object boxed = RuntimeHelpers.GetUninitializedObject(actual);
                CopyPlainFields(value, boxed, map, depth);
                return boxed;
            }
            if (!actual.IsSerializable || actual.Namespace?.StartsWith("System") == true)
            {
                return Skip;
            }
            // The copy is built from the value's runtime type, so a subclass stays a subclass;
            // Unity's plain serialization, without SerializeReference, copies such a field as its
            // declared type.
            object instance = actual.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(actual, true)
                : RuntimeHelpers.GetUninitializedObject(actual);
            CopyPlainFields(value, instance, map, depth);
            return instance;
        }

        private static void CopyPlainFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type type = from.GetType(); type != null && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (from.GetType().IsValueType || IsSerialized(field))
                    {
                        object value = CopyValue(field.GetValue(from), field.FieldType, map, depth + 1);
                        if (value != Skip)
                        {
                            field.SetValue(to, value);
                        }
                    }
                }
            }
        }
    }
}
