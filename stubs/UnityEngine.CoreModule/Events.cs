// Stand-in for UnityEngine.Events: IL2CPP delegate wrappers (UnityAction) made from managed
// delegates, and UnityEvent with runtime listeners. Runtime listeners are not serialized, so an
// Instantiate'd clone starts without them, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityAction : Il2CppSystem.Object
    {
        private readonly Action m_Action;

        public UnityAction(Action action) { m_Action = action ?? throw new ArgumentNullException(nameof(action)); }

        public void Invoke() => m_Action();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);

        public override bool Equals(object obj) => obj is UnityAction other && m_Action.Equals(other.m_Action);

        public override int GetHashCode() => m_Action.GetHashCode();
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        private readonly Action<T0> m_Action;

        public UnityAction(Action<T0> action) { m_Action = action ?? throw new ArgumentNullException(nameof(action)); }

        public void Invoke(T0 arg0) => m_Action(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);

        public override bool Equals(object obj) => obj is UnityAction<T0> other && m_Action.Equals(other.m_Action);

        public override int GetHashCode() => m_Action.GetHashCode();
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
    }

    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction> m_Calls = new();

        public void AddListener(UnityAction call) => m_Calls.Add(call);

        /// <summary>
        /// Runs only the listeners added by AddListener; Unity also calls the persistent listeners
        /// set up in the Inspector, which this stub does not have.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call.Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction<T0>> m_Calls = new();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Calls.ToArray()) call.Invoke(arg0);
        }
    }
}
