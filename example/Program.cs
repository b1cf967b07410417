/*
 * Lays out a throw-away game folder, registers any `--conflict` GUIDs as already loaded, loads the
 * companions in the order given and then BigScale, and starts the game. It then reads stdin to its
 * end, echoing each action and handing it to `Run`. `LayOut` must run before any plug-in loads,
 * because it points BepInEx's `Paths` at the new folder. Conflicts and companions are listed in
 * `Chainloader.PluginInfos` before BigScale's `Load`, so BigScale finds them there as if the
 * loader had loaded them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BigScale.Example;

/// <summary>
/// Plays the mod loader's part: lays out a game folder, loads the plug-ins from it the way the
/// loader does (companions first, then BigScale), starts the stand-in game and runs the player's
/// actions, one a line from stdin. Everything the plug-ins and the bridge log goes to stdout.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Printed with any unknown option, after which `Main` exits with code 2 before anything is
    /// laid out or loaded.
    /// </summary>
    private const string Usage =
        "options: --game <dir> --api <GraphicsDeviceType> -bigwalkvr-vr --companion <BigWalkVR|Big_Visuals> " +
        "--conflict <guid> --no-bridge --short-graphics --no-fps-display --without-shader <name>";

    private static int Main(string[] args)
    {
        // The default folder carries the process id, so two sessions run side by side never share
        // a config file.
        string game = Path.Combine(Path.GetTempPath(), "bigscale-game-" + Environment.ProcessId);
        var companions = new List<string>();
        var conflicts = new List<string>();
        bool bridge = true;
        bool shortGraphics = false;
        bool fpsDisplay = true;
        var withoutShaders = new List<string>();
        // An option that takes a value reads it by advancing `i`, so the value is never seen as an
        // option of its own.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--game": game = args[++i]; break;
                // `Enum.Parse` accepts a `GraphicsDeviceType` name or number and throws on
                // anything else.
                case "--api": EngineLoop.GraphicsApi = Enum.Parse<GraphicsDeviceType>(args[++i]); break;
                // Read from the command line by VrState and by the VR companion themselves.
                case "-bigwalkvr-vr": break;
                case "--companion": companions.Add(args[++i]); break;
                case "--conflict": conflicts.Add(args[++i]); break;
                case "--no-bridge": bridge = false; break;
                case "--short-graphics": shortGraphics = true; break;
                case "--no-fps-display": fpsDisplay = false; break;
                case "--without-shader": withoutShaders.Add(args[++i]); break;
                default:
                    Console.Error.WriteLine($"unknown option {args[i]}; {Usage}");
                    return 2;
            }
        }

        string plugins = LayOut(game, companions, bridge);
        // Each conflict is listed under its GUID as version 1.0.0 with no assembly behind it.
        foreach (string guid in conflicts)
        {
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        }
        // Companions load first, in command-line order, so BigScale's `Load` sees every one of
        // them listed.
        foreach (string companion in companions)
        {
            LoadPlugin(Path.Combine(plugins, companion, companion + ".dll"));
        }
        var bigScale = LoadPlugin(Path.Combine(plugins, "BigScale", "BigScale.dll"));
        Game.Start(shortGraphics, fpsDisplay, withoutShaders);

        string line;
        // The session ends only when stdin closes; `quit` alone does not stop this loop.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            // Echoing each kept action lets a transcript pair every action with the output it
            // caused. Blank and `#` lines are not echoed.
            Console.WriteLine("> " + line);
            Run(line, bigScale);
        }
        Console.Out.Flush();
        return 0;
    }

    /// <summary>
    /// The game folder as the loader expects it: BepInEx/config, and one folder per plug-in under
    /// BepInEx/plugins holding its assembly (BigScale's with its native bridge).
    /// </summary>
    private static string LayOut(string game, List<string> companions, bool bridge)
    {
        string root = Path.Combine(game, "BepInEx");
        string plugins = Path.Combine(root, "plugins");
        Directory.CreateDirectory(Path.Combine(root, "config"));
        Paths.BepInExRootPath = root;
        Paths.ConfigPath = Path.Combine(root, "config");
        // The build places each plug-in's files in `plugins/<name>` next to this executable.
        string built = Path.Combine(AppContext.BaseDirectory, "plugins");
        // BigScale's folder is always laid out, after the companions.
        foreach (string name in companions.Append("BigScale"))
        {
            string folder = Path.Combine(plugins, name);
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(built, name)))
            {
                // Copies overwrite, so a reused `--game` folder gets the current build.
                if (bridge || Path.GetFileName(file) != "BigScale.Native.dll")
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                }
            }
            // With `--no-bridge`, a native library left in a reused folder by an earlier session
            // is removed as well, so the plug-in cannot find one.
            if (!bridge)
            {
                File.Delete(Path.Combine(folder, "BigScale.Native.dll"));
            }
        }
        return plugins;
    }

    /// <summary>Loads a plug-in assembly, creates its plug-in class, lists it and calls Load.</summary>
    private static BasePlugin LoadPlugin(string path)
    {
        Assembly assembly = Assembly.LoadFrom(path);
        // The plug-in class is the first type that derives from `BasePlugin` and carries
        // `BepInPlugin`; `First` throws when the assembly has none.
        Type type = assembly.GetTypes().First(t =>
            typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        var metadata = type.GetCustomAttribute<BepInPlugin>();
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        // Listed before `Load` runs, so `Load` finds its own entry next to those loaded earlier.
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        plugin.Load();
        return plugin;
    }

    /// <summary>One player action.</summary>
    private static void Run(string line, BasePlugin bigScale)
    {
        // For `press Frame Multiplier right`, `words[0]` is `press`, `rest` is `Frame Multiplier
        // right`, the caption is `Frame Multiplier`, and `words[^1] == "right"` picks the
        // direction.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "frames":
                // Each frame is one `EngineLoop.RunFrame` call, so `frames 0` does nothing.
                int count = int.Parse(words[1], CultureInfo.InvariantCulture);
                for (int i = 0; i < count; i++)
                {
                    EngineLoop.RunFrame();
                }
                break;
            case "settings": Game.OpenSettings(); break;
            case "close": Game.CloseSettings(); break;
            case "tab": Report(Game.PressTab(rest), rest); break;
            case "press":
                Report(Game.PressArrow(CaptionOf(rest), words[^1] == "right"), rest);
                break;
            case "action":
                // "Frame Multiplier ActionCycle -1": the caption is everything before the action.
                int at = Array.FindLastIndex(words, word => word.StartsWith("Action", StringComparison.Ordinal));
                // For `action Frame Multiplier ActionCycle -1`, `at` is 3, the caption is words 1
                // and 2, and the argument is -1. Without a number the argument is 0. `at > 1`
                // requires at least one caption word, and when it fails `RowAction` is never
                // called.
                Report(at > 1 && Game.RowAction(string.Join(' ', words[1..at]), words[at],
                    at + 1 < words.Length ? int.Parse(words[at + 1]) : 0), rest);
                break;
            case "drag":
                // Invariant culture keeps `0.5` meaning one half in every locale.
                Report(Game.DragSlider(CaptionOf(rest), float.Parse(words[^1], CultureInfo.InvariantCulture)), rest);
                break;
            case "hold-slider":
                Report(Game.HoldSlider(CaptionOf(rest), float.Parse(words[^1], CultureInfo.InvariantCulture)), rest);
                break;
            case "release-slider": Game.ReleaseSlider(); break;
            case "select": Report(Game.Select(rest), rest); break;
            case "deselect": Game.Deselect(); break;
            case "move": Report(Game.Move(rest), rest); break;
            case "page": Console.WriteLine(Game.SettingsPage()); break;
            case "tabs": Console.WriteLine(Game.TabColumn()); break;
            case "hold-tab": Game.HoldTab(); break;
            case "release-tab": Game.ReleaseTab(); break;
            case "hud": Console.WriteLine(Game.DetailsOverlay()); break;
            case "key": EngineLoop.PressKey(Enum.Parse<KeyCode>(words[1])); break;
            // `words[1]` is `Section.Key`; everything after it, spaces included, becomes the
            // value.
            case "edit": Edit(bigScale, words[1], rest.Substring(words[1].Length).Trim()); break;
            case "leave-world": Game.LeaveWorld(); break;
            case "enter-world": Game.EnterWorld(); break;
            case "die": Game.SetLocalPlayerAlive(false); break;
            case "respawn": Game.SetLocalPlayerAlive(true); break;
            case "camera": Console.WriteLine(DescribeCamera()); break;
            case "eyes": Console.WriteLine(DescribeEyes()); break;
            case "players": Console.Write(DescribePlayers()); break;
            // Shows the file as it stands on disk, including edits made through `edit`.
            case "cfg": Console.WriteLine(File.ReadAllText(bigScale.Config.ConfigFilePath)); break;
            case "unload": bigScale.Unload(); break;
            // The game quits: every behaviour hears OnApplicationQuit. The session itself ends
            // with stdin, so what is left after the quit can still be looked at.
            case "quit": EngineLoop.Quit(); break;
            default:
                Console.WriteLine("unknown action: " + line);
                break;
        }
    }

    // "Frame Multiplier left": the caption is everything before the last word.
    private static string CaptionOf(string rest) => rest.Substring(0, rest.LastIndexOf(' ')).Trim();

    /// <summary>
    /// Success prints nothing; only an action its target did not find leaves a line.
    /// </summary>
    private static void Report(bool done, string what)
    {
        if (!done)
        {
            Console.WriteLine("not found: " + what);
        }
    }

    /// <summary>
    /// The player edits the plug-in's config file by hand and the loader reloads it: the line of
    /// <paramref name="setting"/> (Section.Key) gets the new value.
    /// </summary>
    private static void Edit(BasePlugin plugin, string setting, string value)
    {
        string path = plugin.Config.ConfigFilePath;
        int dot = setting.IndexOf('.');
        // Headers are compared as whole trimmed lines, so `[General]` matches only a line that
        // reads exactly that.
        string section = "[" + setting.Substring(0, dot) + "]";
        string key = setting.Substring(dot + 1);
        // Lines ahead of the first header belong to no section and never match.
        string current = "";
        var lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith('['))
            {
                current = trimmed;
            }
            else if (current == section && trimmed.Split('=')[0].Trim() == key)
            {
                lines[i] = key + " = " + value;
            }
        }
        File.WriteAllLines(path, lines);
        // The file is written first and then reloaded, so the plug-in reads the new value as it
        // would after a loader reload.
        plugin.Config.Reload();
    }

    /// <summary>Each player renderer: its motion-vector mode and its materials.</summary>
    private static string DescribePlayers()
    {
        var text = new System.Text.StringBuilder();
        foreach (PlayerCharacter player in PlayerCharacter.allPlayerCharacters)
        {
            // Passing `true` includes renderers on inactive children, so hidden parts show too.
            foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                // One line per renderer: the player, the renderer, its motion-vector mode, then
                // its shared materials' names.
                text.Append($"{player.name}/{renderer.name}: {renderer.motionVectorGenerationMode}; ")
                    .AppendLine(string.Join(", ", renderer.sharedMaterials.Select(material => material.name)));
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The VR companion's eye projections as it last published them for its stereo shaders; a
    /// sub-pixel jitter shows in their [0,2] and [1,2] entries.
    /// </summary>
    private static string DescribeEyes() => string.Join("\n", Enumerable.Range(0, 2).Select(eye =>
    {
        // Eye 0 and eye 1 each read their own global matrix; each is printed to six decimals in
        // invariant culture.
        Matrix4x4 projection = Shader.GetGlobalMatrix(Shader.PropertyToID("bigwalkvr_StereoMatrixP" + eye));
        return $"eye {eye}: projection [0,2]={projection[0, 2].ToString("F6", CultureInfo.InvariantCulture)} " +
            $"[1,2]={projection[1, 2].ToString("F6", CultureInfo.InvariantCulture)}";
    }));

    private static string DescribeCamera()
    {
        var world = WorldManager.instance;
        // With no world or no camera references the camera counts as not rendered.
        Camera camera = world != null && world.playerCameraReferences != null
            ? world.playerCameraReferences.playerCamera
            : null;
        // `LastFrame` is only asked when there is a camera; a null answer also reads as not
        // rendered.
        var frame = camera != null ? UniversalRenderPipeline.LastFrame(camera) : null;
        var asset = UniversalRenderPipeline.asset;
        // The asset line is appended in both outcomes, so render scale and MSAA show even before
        // the camera renders.
        string scale = asset != null
            ? $"renderScale {asset.renderScale.ToString("F4", CultureInfo.InvariantCulture)}, msaa {asset.msaaSampleCount}"
            : "no URP asset";
        if (frame == null)
        {
            return "player camera: not rendered; " + scale;
        }
        // Render and output sizes differ when the frame was upscaled; passes are listed in the
        // order the frame recorded them.
        return $"player camera: render {frame.RenderWidth}x{frame.RenderHeight}, output " +
            $"{frame.OutputWidth}x{frame.OutputHeight}, xr {frame.Xr}, stock post-processing " +
            $"{frame.StockPostProcessingRan}, uber post wrote the target {frame.UberPostWrotePostTarget}; " +
            $"{scale}; passes: {string.Join(", ", frame.Passes)}";
    }
}
