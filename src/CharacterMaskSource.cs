using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BigScale.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigScale;

/// <summary>
/// Collects the opaque submeshes of the player characters as draws for a
/// screen-space character mask, and owns the material and the full-screen
/// fill mesh used to draw that mask.
/// </summary>
internal sealed class CharacterMaskSource : IDisposable
{
    /// <summary>
    /// How many frames pass between renderer rescans.
    /// </summary>
    private const int RescanFrames = 120;

    private const string ColoredShaderName = "Hidden/Internal-Colored";
    private const string MaterialName = "BigScale.CharacterMask";
    private const string FillMeshName = "BigScale.CharacterMaskFill";

    /// <summary>
    /// A rescan taking at least this long is logged.
    /// </summary>
    private const double SlowScanMilliseconds = 2.0;

    /// <summary>At most one slow-scan line per this many frames, so a persistent
    /// cost reports without flooding the log.</summary>
    private const int SlowScanReportFrames = 600;

    private readonly ModSettings _settings;
    private readonly Action<string> _log;

    private readonly List<CharacterMaskDraw> _drawsCollected = new();
    private readonly List<Renderer> _localCollected = new();
    private readonly List<string> _extras = new();

    /// <summary>
    /// Per material pass enabled states, keyed by material instance.
    /// </summary>
    private readonly Dictionary<int, MaterialPass> _materialPasses = new();

    /// <summary>
    /// Pass modes per shader, keyed by shader instance.
    /// </summary>
    private readonly Dictionary<int, ShaderPasses> _shaderPasses = new();

    private readonly Stopwatch _scanWatch = new();

    private Material? _material;
    private Mesh? _fillMesh;
    private CharacterMaskDraw[] _draws = Array.Empty<CharacterMaskDraw>();

    /// <summary>
    /// Set once creation fails so the failure is reported once, not on
    /// every scan.
    /// </summary>
    private bool _materialReported;
    private bool _meshReported;
    private bool _scanReported;
    private bool _disposed;
    private bool _rescanRequested;
    private int _nextScanFrame;

    private int _renderersIncluded;
    private int _localIncluded;
    private int _noPassSubmeshes;

    /// <summary>
    /// Counts last reported, so a count change refreshes the report.
    /// </summary>
    private int _lastRenderers = -1;
    private int _lastDraws = -1;
    private int _lastLocal = -1;
    private int _lastNoPass = -1;

    /// <summary>
    /// The last failure reported while the player-character list is
    /// unreadable, so a persistent failure logs once rather than every
    /// rescan.
    /// </summary>
    private string? _lastCharacterListFailure;

    /// <summary>
    /// Starting one report interval back lets the very first slow scan log at once, even at frame
    /// 0.
    /// </summary>
    private int _lastSlowScanFrame = -SlowScanReportFrames;

    internal CharacterMaskSource(ModSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    internal CharacterMaskDraw[] Draws => _draws;

    internal Material? Material => _material;

    internal Mesh? FillMesh => _fillMesh;

    /// <summary>
    /// <paramref name="force"/> runs a rescan now; otherwise scans run at
    /// most every <see cref="RescanFrames"/> frames while the mask is enabled.
    /// </summary>
    internal void Tick(bool force = false)
    {
        if (_disposed)
        {
            return;
        }

        if (!EffectivelyEnabled())
        {
            return;
        }

        // A forced call or a pending Invalidate skips the frame wait. Otherwise a scan runs once
        // Time.frameCount reaches _nextScanFrame. For example, a scan at frame 1000 allows the
        // next one at frame 1120.
        if (!force && !_rescanRequested && Time.frameCount < _nextScanFrame)
        {
            return;
        }

        _rescanRequested = false;
        _scanWatch.Restart();
        try
        {
            Rebuild();
        }
        catch (Exception ex)
        {
            // Never let a scan failure reach the caller. Keep the previous
            // draw list.
            if (!_scanReported)
            {
                _scanReported = true;
                _log($"character mask: scan failed: {ex.Message}");
            }
        }
        finally
        {
            _scanWatch.Stop();
            // Even a failed scan backs off, so a persistent failure does not turn
            // every frame into a scan.
            _nextScanFrame = Time.frameCount + RescanFrames;
            ReportSlowScan();
        }
    }

    /// <summary>
    /// Invalidates the drawn character set and forces a rescan on the next
    /// Tick.
    /// </summary>
    internal void Invalidate()
    {
        if (_disposed)
        {
            return;
        }

        // Clearing the draws at once means no stale renderer is drawn before the next scan
        // completes.
        _draws = Array.Empty<CharacterMaskDraw>();
        // Both resetting the frame and setting the flag let the next Tick scan regardless of its
        // force argument.
        _nextScanFrame = 0;
        _rescanRequested = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that Tick and Invalidate become no-ops from here on.
        _disposed = true;
        if (_material != null)
        {
            // The material and mesh are hidden and kept across scene loads, so they have to be
            // destroyed explicitly here.
            UnityEngine.Object.Destroy(_material);
            _material = null;
        }

        if (_fillMesh != null)
        {
            UnityEngine.Object.Destroy(_fillMesh);
            _fillMesh = null;
        }

        _draws = Array.Empty<CharacterMaskDraw>();
        _drawsCollected.Clear();
        _localCollected.Clear();
        _extras.Clear();
    }

    /// <summary>
    /// The effective scheduling rule:
    /// <code>
    /// DLSS5Enabled.Value &amp;&amp; DLSS5MasterEnabled.Value &amp;&amp;
    ///  Upscaler.Value != UpscalerKind.Off &amp;&amp; DLSS5CharacterMask.Value
    /// </code>
    /// </summary>
    private bool EffectivelyEnabled()
    {
        try
        {
            // Any exception while reading a setting counts as disabled, so scanning stops rather
            // than fail each frame.
            return _settings.DLSS5Enabled.Value
                && _settings.DLSS5MasterEnabled.Value
                && _settings.Upscaler.Value != UpscalerKind.Off
                && _settings.DLSS5CharacterMask.Value;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Rebuild()
    {
        // The pass selection caches grow one entry per material instance and
        // one per shader; the guard keeps them from accumulating dead entries.
        if (_materialPasses.Count > 256 || _shaderPasses.Count > 64)
        {
            _materialPasses.Clear();
            _shaderPasses.Clear();
        }

        ParseExtras();
        _drawsCollected.Clear();
        _localCollected.Clear();
        _renderersIncluded = 0;
        _localIncluded = 0;
        _noPassSubmeshes = 0;

        // The local player is identified by an explicit lookup, never by
        // index zero.
        Transform? localRoot = null;
        try
        {
            PlayerCharacter? local = WorldManager.localPlayerCharacter;
            GameObject? localObject = local != null ? local.gameObject : null;
            if (localObject != null)
            {
                localRoot = localObject.transform;
            }
        }
        catch (Exception)
        {
            // Not in a game scene; every character is treated as remote.
        }

        Il2CppSystem.Collections.Generic.List<PlayerCharacter>? characters;
        try
        {
            characters = PlayerCharacter.allPlayerCharacters;
        }
        catch (Exception ex)
        {
            ReportCharacterListUnavailable(ex.Message);
            // The finally block in Tick also sets this value, so the back-off holds whichever path
            // exits first.
            _nextScanFrame = Time.frameCount + RescanFrames;
            return;
        }

        // An empty or null list returns before _draws is replaced, so the previous draw list stays
        // in use.
        if (characters is null || characters.Count == 0)
        {
            ReportCharacterListUnavailable("empty list");
            _nextScanFrame = Time.frameCount + RescanFrames;
            return;
        }

        for (int i = 0; i < characters.Count; i++)
        {
            PlayerCharacter? character = characters[i];
            if (character == null)
            {
                continue;
            }

            try
            {
                GameObject? go = character.gameObject;
                if (go == null)
                {
                    continue;
                }

                // Passing true includes renderers on inactive children. IsMaskRenderer then
                // rejects them through activeInHierarchy.
                var renderers = go.GetComponentsInChildren<Renderer>(true);
                if (renderers is null)
                {
                    continue;
                }

                foreach (Renderer? renderer in renderers)
                {
                    if (renderer != null)
                    {
                        ScanRenderer(renderer, localRoot);
                    }
                }
            }
            catch (Exception)
            {
                // One unreadable character must not hide the rest.
            }
        }

        // The collected list is copied into a fresh array, so a caller holding the old Draws array
        // never sees it change mid-use.
        _draws = _drawsCollected.ToArray();
        // Resources are created only after a scan that found a character list. A failed creation
        // is not retried, because the reported flags stay set.
        EnsureResources();

        Report();
    }

    private void ReportCharacterListUnavailable(string message)
    {
        // The same message only logs once until a different one arrives. A successful scan does
        // not reset this value, so a repeat of the earlier failure after a recovery is not logged
        // again.
        if (string.Equals(_lastCharacterListFailure, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastCharacterListFailure = message;
        _log($"character mask: player character list unavailable: {message}");
    }

    private void EnsureResources()
    {
        EnsureMaterial();
        EnsureFillMesh();
    }

    private void EnsureMaterial()
    {
        // Once a failure is reported, creation is never attempted again for the lifetime of this
        // instance.
        if (_material != null || _materialReported)
        {
            return;
        }

        Material? material = null;
        try
        {
            Shader? shader = Shader.Find(ColoredShaderName);
            if (shader != null)
            {
                material = new Material(shader)
                {
                    name = MaterialName,
                    hideFlags = HideFlags.HideAndDontSave,
                };
            }

            // _ZTest is checked as a sign that the shader exposes the properties set below.
            // Without it, the material is discarded and no mask material exists.
            if (material == null || !material.HasProperty("_ZTest"))
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }

                _materialReported = true;
                _log("character mask: Hidden/Internal-Colored is unavailable; character masking is unavailable");
                return;
            }

            // The zero and one values below are set as plain floats on the shader's properties,
            // and the mask draws read them as given.
            material.SetColor("_Color", Color.white);
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_ZTest", 6f);
            material.SetFloat("_SrcBlend", 1f);
            material.SetFloat("_DstBlend", 0f);
            material.SetFloat("_ZBias", 0f);
            _material = material;
        }
        catch (Exception ex)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }

            _materialReported = true;
            _log($"character mask: material creation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A single triangle covering the whole clip-space screen.
    /// </summary>
    private void EnsureFillMesh()
    {
        if (_fillMesh != null || _meshReported)
        {
            return;
        }

        try
        {
            var mesh = new Mesh
            {
                name = FillMeshName,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The three vertices span x and y from -1 to 3, so the triangle's hypotenuse runs from
            // (3, -1) to (-1, 3) and passes through (1, 1). The whole clip-space square from -1 to
            // 1 therefore lies inside one triangle, with no diagonal seam that two triangles would
            // leave.
            mesh.vertices = new Il2CppStructArray<Vector3>(new[]
            {
                new Vector3(-1f, -1f, 1f),
                new Vector3(3f, -1f, 1f),
                new Vector3(-1f, 3f, 1f),
            });
            mesh.triangles = new Il2CppStructArray<int>(new[] { 0, 1, 2 });
            // Explicit bounds of 8 on each side enclose every vertex, because the mesh is never
            // recalculated. Culling against these bounds therefore has nothing to drop.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(8f, 8f, 8f));
            _fillMesh = mesh;
        }
        catch (Exception ex)
        {
            _meshReported = true;
            _log($"character mask: fill mesh creation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs the counts when they change, with one line per renderer on the
    /// local player character.
    /// </summary>
    private void Report()
    {
        int drawCount = _draws.Length;
        // The counts are compared to the previous report. With the initial -1 values, the first
        // scan always logs.
        if (_renderersIncluded == _lastRenderers
            && drawCount == _lastDraws
            && _localIncluded == _lastLocal
            && _noPassSubmeshes == _lastNoPass)
        {
            return;
        }

        _lastRenderers = _renderersIncluded;
        _lastDraws = drawCount;
        _lastLocal = _localIncluded;
        _lastNoPass = _noPassSubmeshes;

        _log(
            $"character mask: {_renderersIncluded} renderer(s), {drawCount} draw(s), "
            + $"local player {_localIncluded}, {_noPassSubmeshes} submesh(es) without a forward pass");

        // Local renderer details are only listed when a count changed, not on every scan.
        for (int i = 0; i < _localCollected.Count; i++)
        {
            try
            {
                _log(DescribeLocal(_localCollected[i]));
            }
            catch (Exception)
            {
                _log("character mask local renderer: unreadable");
            }
        }
    }

    /// <summary>
    /// Reports a slow rescan, at most one line per
    /// <see cref="SlowScanReportFrames"/> frames.
    /// </summary>
    private void ReportSlowScan()
    {
        TimeSpan elapsed = _scanWatch.Elapsed;
        if (elapsed.TotalMilliseconds < SlowScanMilliseconds)
        {
            return;
        }

        // Slow scans are throttled to one line per 600 frames. For example, a line at frame 700
        // suppresses the next until frame 1300.
        if (Time.frameCount < _lastSlowScanFrame + SlowScanReportFrames)
        {
            return;
        }

        _lastSlowScanFrame = Time.frameCount;
        _log($"character mask: scan took {elapsed.TotalMilliseconds:F1} ms "
             + $"for {_renderersIncluded} renderer(s)");
    }

    /// <summary>
    /// One line per included renderer currently on the local player
    /// character, with each submesh's shader, render queue, forward pass and
    /// exclusion state.
    /// </summary>
    private string DescribeLocal(Renderer renderer)
    {
        bool skinned = renderer.TryCast<SkinnedMeshRenderer>() != null;
        var materials = renderer.sharedMaterials;
        // The count is bounded by both the submesh count and the number of materials, so neither
        // array is indexed past its end. When a renderer has no mesh, this gives zero parts.
        int count = Math.Min(SubmeshCount(renderer), materials.Length);
        string[] parts = new string[count];
        for (int s = 0; s < count; s++)
        {
            Material? material = materials[s];
            if (material == null)
            {
                parts[s] = "null";
                continue;
            }

            Shader? shader = material.shader;
            string name = shader != null ? shader.name : "<no shader>";
            parts[s] = IsLocalNose(material)
                ? $"{name} excluded (local nose)"
                : $"{name} q{material.renderQueue} pass {ForwardPass(material)}";
        }

        string kind = skinned ? "skinned" : "mesh";
        int layer = renderer.gameObject.layer;
        return $"character mask local renderer: '{renderer.name}' {kind} layer {layer}: {string.Join("; ", parts)}";
    }

    /// <summary>
    /// Classifies one renderer. A usable renderer is included when its shader
    /// names a character shader, or when it belongs to the local player.
    /// </summary>
    private void ScanRenderer(Renderer renderer, Transform? localRoot)
    {
        GameObject go;
        try
        {
            go = renderer.gameObject;
        }
        catch (Exception)
        {
            return;
        }

        if (go == null)
        {
            return;
        }

        bool validScene;
        try
        {
            validScene = go.scene.IsValid();
        }
        catch (Exception)
        {
            return;
        }

        // Objects outside a valid scene, such as prefabs, are never included, even when they
        // belong to the local player.
        bool include = validScene && IsMaskRenderer(renderer);
        // A renderer is only tested for local ownership when it is already usable. Unusable local
        // renderers therefore stay excluded.
        bool local = include && localRoot != null
                     && IsDescendant(renderer.transform, localRoot);

        if (include)
        {
            string? shaderName;
            try
            {
                Material? material = renderer.sharedMaterial;
                Shader? shader = material != null ? material.shader : null;
                shaderName = shader != null ? shader.name : null;
            }
            catch (Exception)
            {
                shaderName = null;
            }

            // The shader test uses only the first material. Each submesh is filtered again in
            // Collect.
            include = CharacterMaskPolicy.IsCharacterShader(shaderName, _extras);
        }

        // The local player's usable renderers are included without a shader
        // test. The local nose is excluded per submesh at collection.
        if (!include && local)
        {
            include = true;
        }

        if (include)
        {
            Collect(renderer, go, local);
        }
    }

    /// <summary>
    /// Every opaque submesh whose material has a forward pass becomes its own
    /// draw.
    /// </summary>
    private void Collect(Renderer renderer, GameObject owner, bool local)
    {
        try
        {
            var materials = renderer.sharedMaterials;
            int submeshes = Math.Min(SubmeshCount(renderer), materials.Length);
            for (int submesh = 0; submesh < submeshes; submesh++)
            {
                Material? material = materials[submesh];
                if (material == null || !IsOpaqueMaskMaterial(material))
                {
                    continue;
                }

                // The local player's nose is never part of the mask.
                if (local && IsLocalNose(material))
                {
                    continue;
                }

                int pass = ForwardPass(material);
                if (pass < 0)
                {
                    // No forward pass to draw with; counted for the report.
                    _noPassSubmeshes++;
                    // This count is reset at the start of each Rebuild, so it reflects only the
                    // current scan.
                    continue;
                }

                _drawsCollected.Add(
                    new CharacterMaskDraw(renderer, owner, material, submesh, pass));
            }
        }
        catch (Exception)
        {
            return;
        }

        // A renderer is counted only when its whole submesh walk finished. An exception skips the
        // count but leaves any draws already added.
        _renderersIncluded++;
        if (local)
        {
            _localIncluded++;
            _localCollected.Add(renderer);
        }
    }

    /// <summary>
    /// Splits the extras string — a comma-separated list of shader-name
    /// substrings — into its trimmed, non-empty tokens.
    /// </summary>
    private void ParseExtras()
    {
        // The extras are cleared before the read, so a setting that fails to read leaves no
        // extras, not the previous ones.
        _extras.Clear();
        string raw;
        try
        {
            raw = _settings.DLSS5CharacterMaskShaders.Value;
        }
        catch (Exception)
        {
            return;
        }

        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        // Empty entries such as those from ",," or trailing commas are dropped, so they never
        // reach the shader match.
        foreach (string token in raw.Split(','))
        {
            string trimmed = token.Trim();
            if (trimmed.Length > 0)
            {
                _extras.Add(trimmed);
            }
        }
    }

    /// <summary>
    /// Usable only when enabled, not force-disabled, not shadows-only, with a
    /// MeshRenderer or SkinnedMeshRenderer component, an active-in-hierarchy
    /// object and an opaque material.
    /// </summary>
    private static bool IsMaskRenderer(Renderer renderer)
    {
        try
        {
            if (renderer == null || !renderer.enabled || renderer.forceRenderingOff)
            {
                return false;
            }

            GameObject go = renderer.gameObject;
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            {
                return false;
            }

            if (renderer.TryCast<MeshRenderer>() == null
                && renderer.TryCast<SkinnedMeshRenderer>() == null)
            {
                return false;
            }

            return IsOpaqueMaskMaterial(renderer.sharedMaterial);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opaque surfaces only: no shadow, blob shadow, decal or projector
    /// shader, and render queue at or below opaque geometry.
    /// </summary>
    private static bool IsOpaqueMaskMaterial(Material? material)
    {
        // Queue 2500 is the last opaque queue. Alpha-tested and transparent queues above it are
        // excluded.
        if (material == null || material.renderQueue > 2500)
        {
            return false;
        }

        Shader? shader = material.shader;
        string name = shader != null ? shader.name : string.Empty;
        // These substrings are matched case-insensitively anywhere in the shader name. Any shader
        // whose name contains one of them is rejected, even a character shader.
        if (name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("blob", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("projector", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whether the material uses the player nose shader.
    /// </summary>
    private static bool IsLocalNose(Material material)
    {
        Shader? shader = material.shader;
        // The name is matched exactly, ignoring case. A renamed or wrapped nose shader would not
        // match.
        return shader != null
               && string.Equals(shader.name, "househouse/PlayerNose", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the <c>LightMode</c> tag of every pass (cached per shader) and the
    /// material's enabled state for each (cached per material), and lets the
    /// policy select the forward pass. Returns -1 when none can be selected.
    /// </summary>
    private int ForwardPass(Material material)
    {
        try
        {
            Shader? shader = material.shader;
            if (shader == null)
            {
                return -1;
            }

            // The tag id is built per call. The pass tags themselves come from the per-shader
            // cache.
            var lightMode = new ShaderTagId("LightMode");
            int passCount = shader.passCount;
            if (passCount <= 0)
            {
                return -1;
            }

            // A shader's pass modes are fixed by compilation, so the tags are
            // read once per shader.
            var instanceID = shader.GetInstanceID();
            _shaderPasses.TryGetValue(instanceID, out ShaderPasses? shaderPasses);
            // A cached entry is rebuilt when its pass count no longer matches. A stale entry can
            // then never be indexed past its end in the loop below.
            if (shaderPasses == null || shaderPasses.Modes.Length != passCount)
            {
                string[] built = new string[passCount];
                for (int pass = 0; pass < passCount; pass++)
                {
                    string mode = shader.FindPassTagValue(pass, lightMode).name;
                    // An empty tag is stored as null. The enabled-state lookup then treats the
                    // pass as untagged, and the policy sees the same null for every untagged pass.
                    built[pass] = string.IsNullOrEmpty(mode) ? null! : mode;
                }

                shaderPasses = new ShaderPasses { Modes = built };
                _shaderPasses[instanceID] = shaderPasses;
            }

            var materialId = material.GetInstanceID();
            _materialPasses.TryGetValue(materialId, out MaterialPass? materialPass);
            if (materialPass == null)
            {
                materialPass = new MaterialPass();
                _materialPasses[materialId] = materialPass;
            }

            bool[] enabled = materialPass.Enabled;
            // The enabled array is reused for each material and only reallocated when the pass
            // count changes. Its values are rewritten in full on every call.
            if (enabled.Length != passCount)
            {
                enabled = new bool[passCount];
                materialPass.Enabled = enabled;
            }

            var modes = shaderPasses.Modes;
            for (int pass = 0; pass < passCount; pass++)
            {
                string mode = modes[pass];
                // An untagged pass is queried under the SRPDefaultUnlit name, because that is the
                // mode URP gives such passes.
                enabled[pass] = material.GetShaderPassEnabled(mode == null ? "SRPDefaultUnlit" : mode);
            }

            // The policy gets the same arrays as the cache and may not keep them, because the
            // enabled array is overwritten on the next call for this material.
            return CharacterMaskPolicy.SelectForwardPass(modes, enabled);
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// The submesh count of the renderer's skinned or filtered mesh, or 0
    /// when it has none.
    /// </summary>
    private static int SubmeshCount(Renderer renderer)
    {
        var skinned = renderer.TryCast<SkinnedMeshRenderer>();
        Mesh? mesh;
        if (skinned != null)
        {
            mesh = skinned.sharedMesh;
        }
        else
        {
            MeshFilter? filter = renderer.GetComponent<MeshFilter>();
            mesh = filter != null ? filter.sharedMesh : null;
        }

        return mesh != null ? mesh.subMeshCount : 0;
    }

    private static bool IsDescendant(Transform transform, Transform root)
    {
        try
        {
            // The walk follows parents up to the root. A transform equal to the root itself counts
            // as a descendant.
            for (Transform? current = transform; current != null; current = current.parent)
            {
                if (current == root)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Pass enabled states of one material instance.
    /// </summary>
    private sealed class MaterialPass
    {
        internal bool[] Enabled = Array.Empty<bool>();
    }

    private sealed class ShaderPasses
    {
        /// <summary>
        /// LightMode tag per pass, null where the pass has no tag.
        /// </summary>
        internal string[] Modes = Array.Empty<string>();
    }
}
