// Stand-in for Unity's object model (UnityEngine.Object, ScriptableObject): names, instance ids,
// Instantiate with Unity's copy rules (see Cloner), Destroy at the end of the frame,
// DestroyImmediate at once, and a destroyed object that compares equal to null.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        private string _name = "";

        internal bool Destroyed;
        internal bool KeepOnLoad;

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && Destroyed);

        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, position, rotation);
        }

        /// <summary>The object goes at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyLater(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        /// <summary>Keeps the object's whole tree when the world's scene is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.KeepOnLoad = true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent to the new instance here. Unity also calls OnEnable on a newly
            // created ScriptableObject.
            Engine.SendMessage(instance, "Awake");
            return instance;
        }
    }
}
