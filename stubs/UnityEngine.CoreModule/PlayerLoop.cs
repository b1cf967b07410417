// Stand-in for UnityEngine.LowLevel's player loop: the tree of update systems EngineLoop runs
// each frame, top-level systems named by the marker types of UnityEngine.PlayerLoop. The
// engine's own work hangs in it as nodes: script Start/Update under Update, camera rendering
// under PostLateUpdate.
using System;

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// This stub has only type, subSystemList and updateDelegate, unlike Unity, whose struct also
    /// carries native updateFunction and loopConditionFunction pointers; Run here calls
    /// updateDelegate alone.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        /// <summary>The IL2CPP delegate type of a node's update callback.</summary>
        public class UpdateFunction : Il2CppSystem.Object
        {
            private readonly Action m_Action;

            public UpdateFunction(Action action) { m_Action = action ?? throw new ArgumentNullException(nameof(action)); }

            public void Invoke() => m_Action();

            public static implicit operator UpdateFunction(Action action) => action == null ? null : new UpdateFunction(action);

            public override bool Equals(object obj) => obj is UpdateFunction other && m_Action.Equals(other.m_Action);

            public override int GetHashCode() => m_Action.GetHashCode();
        }
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            // The default loop here is six top-level systems with only two leaf nodes, the ones
            // that run script updates and camera rendering, unlike Unity, whose default loop also
            // has an Initialization system and many native subsystems under each.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Node(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                    Node(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                    Node(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                    Node(typeof(UnityEngine.PlayerLoop.Update),
                        Node(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), EngineLoop.RunBehaviourUpdate)),
                    Node(typeof(UnityEngine.PlayerLoop.PreLateUpdate)),
                    Node(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                        Node(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), EngineLoop.RenderCameras)),
                },
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = Copy(loop);

        /// <summary>Runs a node's update callback, then its subsystems in order.</summary>
        internal static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }

        internal static PlayerLoopSystem Current => s_Current;

        private static PlayerLoopSystem Node(Type type, params PlayerLoopSystem[] subsystems) =>
            new() { type = type, subSystemList = subsystems };

        private static PlayerLoopSystem Node(Type type, Action update) =>
            new() { type = type, updateDelegate = update, subSystemList = Array.Empty<PlayerLoopSystem>() };

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null)
                system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
    }

    public struct PreLateUpdate { }

    public struct PostLateUpdate
    {
        public struct FinishFrameRendering { }
    }
}
