// Stand-in for Unity's components (UnityEngine.Component, Behaviour, MonoBehaviour): parts of a
// GameObject. The engine calls a MonoBehaviour's Awake, Start, Update, LateUpdate and OnDestroy
// by name, and runs its coroutines (see Engine).
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;

        public Transform transform => Owner.transform;

        public override string name
        {
            get { return Owner != null ? Owner.name : base.name; }
            set
            {
                if (Owner != null)
                {
                    Owner.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => Owner.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable in this stub, unlike Unity; here it only
        /// decides whether Start, Update and LateUpdate run and what isActiveAndEnabled reports.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && Owner != null && Owner.activeInHierarchy && !Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal bool Done;
        internal WaitForSeconds Waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until = float.NaN;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }
}
