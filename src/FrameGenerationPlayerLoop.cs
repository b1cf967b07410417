/*
 * Hooks two callbacks into Unity's top-level player loop so the frame-generation object behind the
 * plugin hears when a frame starts and when simulation ends. Install edits a copy of the subsystem
 * list and applies it, and Uninstall rebuilds the list without those two nodes. The callbacks
 * reach their target through the plugin singleton, so they do nothing until it and its coordinator
 * exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace BigScale;

// Inserts a frame-begin node before EarlyUpdate and a simulation-end node after PreLateUpdate.
internal sealed class FrameGenerationPlayerLoop
{
    /// <summary>
    /// Cached so the very instances inserted by Install are the ones IsOurNode later compares
    /// against.
    /// </summary>
    private readonly Action _beginFrame;
    private readonly Action _endSimulation;
    private bool _installed;

    internal string Status { get; private set; } = "not installed";

    internal FrameGenerationPlayerLoop()
    {
        _beginFrame = BeginFrame;
        _endSimulation = EndSimulation;
    }

    internal bool Installed
    {
        get { return _installed; }
    }

    internal bool Install()
    {
        // Repeat calls return success without inserting the nodes a second time.
        if (_installed)
        {
            return true;
        }

        var loop = PlayerLoop.GetCurrentPlayerLoop();
        if (loop.subSystemList is null || loop.subSystemList.Length == 0)
        {
            Status = "the Unity player loop has no subsystems";
            return false;
        }

        var subsystems = new List<PlayerLoopSystem>(loop.subSystemList);
        // Only top-level systems are searched, matched by type name; if either is missing, the
        // names found are put into Status and the loop is left unchanged.
        int first = subsystems.FindIndex(system => IsSubsystem(system, "EarlyUpdate"));
        int second = subsystems.FindIndex(system => IsSubsystem(system, "PreLateUpdate"));
        if (first < 0 || second < 0)
        {
            var names = new List<string>(subsystems.Count);
            foreach (var system in subsystems)
            {
                names.Add(system.type?.Name ?? "<anonymous>");
            }

            Status = "the Unity player loop is missing EarlyUpdate or PreLateUpdate (" + string.Join(", ", names) + ")";
            return false;
        }

        // The nodes have no type and an empty child list, the shape Uninstall filters on.
        var begin = new PlayerLoopSystem
        {
            type = null!,
            updateDelegate = _beginFrame,
            subSystemList = Array.Empty<PlayerLoopSystem>(),
        };
        subsystems.Insert(first, begin);

        // Inserting begin shifted PreLateUpdate by one, so its index is looked up again;
        // EarlyUpdate at 2 and PreLateUpdate at 5 leave begin at 2, PreLateUpdate at 6 and end at
        // 7.
        second = subsystems.FindIndex(system => IsSubsystem(system, "PreLateUpdate"));
        var end = new PlayerLoopSystem
        {
            type = null!,
            updateDelegate = _endSimulation,
            subSystemList = Array.Empty<PlayerLoopSystem>(),
        };
        subsystems.Insert(second + 1, end);

        loop.subSystemList = subsystems.ToArray();
        PlayerLoop.SetPlayerLoop(loop);
        _installed = true;
        Status = "frame-generation player loop installed";
        return true;
    }

    internal void Uninstall()
    {
        if (!_installed)
        {
            return;
        }

        try
        {
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList is null)
            {
                return;
            }

            var subsystems = new List<PlayerLoopSystem>(loop.subSystemList.Length);
            foreach (var system in loop.subSystemList)
            {
                // Any node with a type or with children is kept as is; only typeless leaf nodes
                // are compared with the cached delegates.
                if (system.type is not null || system.subSystemList is null || system.subSystemList.Length != 0)
                {
                    subsystems.Add(system);
                    continue;
                }

                if (!IsOurNode(system))
                {
                    subsystems.Add(system);
                }
            }

            loop.subSystemList = subsystems.ToArray();
            PlayerLoop.SetPlayerLoop(loop);
        }
        catch
        {
        }

        // Reached even when rebuilding the loop throws, since the empty catch swallows the
        // exception.
        _installed = false;
        Status = "uninstalled";
    }

    private static bool IsSubsystem(in PlayerLoopSystem system, string name)
    {
        return system.type is not null && system.type.Name == name;
    }

    private bool IsOurNode(in PlayerLoopSystem system)
    {
        var update = system.updateDelegate;
        if (update is null)
        {
            return false;
        }

        return update.Equals((PlayerLoopSystem.UpdateFunction)_beginFrame)
            || update.Equals((PlayerLoopSystem.UpdateFunction)_endSimulation);
    }

    private static void BeginFrame()
    {
        // The null-conditional chain turns calls made before the plugin or its coordinator exists
        // into no-ops.
        Plugin.Instance?.Coordinator?.FrameGeneration?.BeginFrame();
    }

    private static void EndSimulation()
    {
        Plugin.Instance?.Coordinator?.FrameGeneration?.EndSimulation();
    }
}
