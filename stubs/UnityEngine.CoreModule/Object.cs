// Stand-in for UnityEngine.Object: identity (instance id, native pointer), names, the "destroyed
// equals null" comparison, deferred Destroy and Instantiate.
using System;
using System.Threading;
using UnityEngine.SceneManagement;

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
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private static int s_NextInstanceId;

        [NonSerialized] private readonly int m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
        [NonSerialized] internal bool m_Destroyed;
        private string m_Name = string.Empty;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_Name;

        internal virtual void SetName(string value) => m_Name = value ?? string.Empty;

        public int GetInstanceID() => m_InstanceID;

        /// <summary>Destroys the object at the end of the current frame (EngineLoop.RunFrame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.root.gameObject.m_Scene = SceneManager.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Clones the original's whole GameObject hierarchy under <paramref name="parent" /> (local
        /// placement kept), with every component's fields copied and references into the cloned
        /// hierarchy remapped to the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)HierarchyCloner.Clone(original, parent);
        }

        /// <summary>Immediate destruction, run by the end-of-frame queue.</summary>
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_Destroyed;
            bool yNull = y is null || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => exists != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    public class ScriptableObject : Object
    {
    }
}
