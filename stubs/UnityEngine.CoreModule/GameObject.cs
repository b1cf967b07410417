// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: the component
// model, active/enabled state and the script messages (Awake, OnEnable, Start, Update, OnDisable,
// OnDestroy, OnApplicationQuit), found by reflection and invoked through their MethodInfo like
// the engine does, so patches on them run.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new();
        [NonSerialized] internal Scene m_Scene;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        /// <summary>Like Unity, typeof(RectTransform) among the components makes the transform a RectTransform.</summary>
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        internal GameObject(string name, bool rectTransform)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            Attach(rectTransform ? new RectTransform() : new Transform());
            EngineLoop.s_GameObjects.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];

        /// <summary>
        /// Stores any int; Unity only accepts layers 0 to 31 and logs an error for other values.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent is null || transform.m_Parent.gameObject.activeInHierarchy);

        public Scene scene => transform.root.gameObject.m_Scene;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineLoop.RefreshTree(this);
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.s_Behaviours.Add(behaviour);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
                return transform as RectTransform ?? ReplaceTransform();
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            Attach(component);
            if (component is Behaviour behaviour) behaviour.RefreshState();
            return component;
        }

        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            var rect = new RectTransform { m_GameObject = this };
            rect.m_Parent = old.m_Parent;
            rect.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rect.m_Children) child.m_Parent = rect;
            if (old.m_Parent is not null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rect;
            rect.localScale = old.localScale;
            rect.localPosition = old.localPosition;
            m_Components[0] = rect;
            old.m_Destroyed = true;
            return rect;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();

        public Component GetComponent(Type type) => transform.GetComponent(type);

        public Il2CppArrayBase<T> GetComponents<T>() => transform.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            transform.SetParentRaw(null);
            var tree = new List<GameObject>();
            EngineLoop.Collect(this, tree);
            foreach (GameObject go in tree)
                foreach (Component component in go.m_Components)
                    if (component is Behaviour behaviour) behaviour.Deactivate();
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_Components)
                {
                    if (component is MonoBehaviour { m_Awoken: true } behaviour) behaviour.SendMessage("OnDestroy");
                    component.m_Destroyed = true;
                }
                go.m_Destroyed = true;
                EngineLoop.s_GameObjects.Remove(go);
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => m_GameObject?.name ?? base.GetName();

        internal override void SetName(string value)
        {
            if (m_GameObject is null) base.SetName(value);
            else m_GameObject.name = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_GameObject.m_Components)
                if (component is T match && !component.m_Destroyed) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_GameObject.m_Components)
                if (type.IsInstanceOfType(component) && !component.m_Destroyed) return component;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>()
        {
            var found = new List<T>();
            AddComponents(m_GameObject, found);
            return new ComponentArray<T>(found.ToArray());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Self first, then the children depth first; inactive objects only when asked.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var tree = new List<GameObject>();
            EngineLoop.Collect(m_GameObject, tree);
            var found = new List<T>();
            foreach (GameObject go in tree)
                if (includeInactive || go.activeInHierarchy) AddComponents(go, found);
            return new ComponentArray<T>(found.ToArray());
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T match = t.GetComponent<T>();
                if (match != null) return match;
            }
            return default;
        }

        private static void AddComponents<T>(GameObject go, List<T> found)
        {
            foreach (Component component in go.m_Components)
                if (component is T match && !component.m_Destroyed) found.Add(match);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                // Written to standard error; Unity reports this as an error in its log, and in
                // both cases the Transform stays.
                Console.Error.WriteLine("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            if (this is Behaviour behaviour) behaviour.Deactivate();
            if (this is MonoBehaviour { m_Awoken: true } mono) mono.SendMessage("OnDestroy");
            m_GameObject?.m_Components.Remove(this);
            m_Destroyed = true;
        }

        private sealed class ComponentArray<T> : Il2CppArrayBase<T>
        {
            public ComponentArray(T[] items) : base(items) { }
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] private bool m_Active;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                RefreshState();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;

        /// <summary>Sends Awake on first activation, then OnEnable/OnDisable on each change.</summary>
        internal void RefreshState()
        {
            if (m_Destroyed || m_GameObject is null) return;
            if (!m_Awoken && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                SendMessage("Awake");
            }
            bool active = isActiveAndEnabled;
            if (active == m_Active) return;
            m_Active = active;
            SendMessage(active ? "OnEnable" : "OnDisable");
        }

        internal void Deactivate()
        {
            if (!m_Active) return;
            m_Active = false;
            SendMessage("OnDisable");
        }

        internal virtual void SendMessage(string message)
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new();

        [NonSerialized] internal bool m_Started;

        public MonoBehaviour()
        {
        }

        internal override void SendMessage(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try
            {
                // A message such as Start declared as an IEnumerator only has its iterator created
                // and dropped here, so its body never runs, whereas Unity runs it as a coroutine.
                method.Invoke(this, null);
            }
            catch (TargetInvocationException error)
            {
                // Unity reports a script exception through its console log; here it goes to
                // standard error, and as in Unity the caller carries on.
                Console.Error.WriteLine($"{error.InnerException} (in {GetType().Name}.{message})");
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[(type, message)] = found;
                return found;
            }
        }
    }
}
