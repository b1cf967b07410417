using BigScale.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BigScale
{
    /*
    Player renderers that the policy selects get a shared material appended whose only enabled pass is MotionVectors, and are switched to object motion; others may only be promoted from camera to object motion. Every changed renderer keeps a record of its original mode so the change can be undone.
    Renderers the policy does not select (mixed, multi-submesh, hidden or transparent ones) are left as they are.
    */
    internal sealed class PlayerMotionVectors
    {
        private const int RescanFrames = 120;
        private const string MotionPassName = "MotionVectors";
        private const string ForwardShader = "Universal Render Pipeline/Lit";
        private const string HiddenShader = "househouse/PlayerNose";
        private const string MaterialName = "BigScale.ObjectMotion";

        private readonly System.Action<string> _log;
        private Material _material;
        private bool _materialReported;
        private int _nextScanFrame;
        private int _scannedSkipped;
        private bool _faulted;

        private readonly System.Collections.Generic.Dictionary<int, MotionRecord> _records =
            new System.Collections.Generic.Dictionary<int, MotionRecord>();

        // Reused across scans; the prune sweep runs only after the scan loop because removing a dictionary entry mid-enumeration invalidates it.
        private readonly System.Collections.Generic.List<int> _deadKeys = new System.Collections.Generic.List<int>();

        /*
        Report only changes. Rescans repeat these answers on every pass, so per-scan logging would grow the file without saying anything.
        */
        private int _lastAttached = -1;
        private int _lastPromoted = -1;
        private int _lastSkipped = -1;
        private int _lastCharacters = -1;

        internal PlayerMotionVectors(System.Action<string> log) { _log = log; }

        internal void Shutdown()
        {
            /*
            Restore every captured renderer before the shared material is destroyed, so no renderer is left referencing it.
            */
            RestoreAll("unloaded");

            if (_material != null)
            {
                // Records are restored and cleared first, so no renderer still holds this shared
                // material when it is destroyed.
                Object.Destroy(_material);
                _material = null;
            }
        }

        internal void Tick(bool enabled)
        {
            if (!enabled)
            {
                RestoreAll("disabled");
                return;
            }

            // Scans are spaced RescanFrames apart. A scan on frame 1000 sets the next one for
            // frame 1120. Once faulted, scanning stops for the session, but disabling still
            // restores.
            if (_faulted || Time.frameCount < _nextScanFrame) return;

            Il2CppSystem.Collections.Generic.List<PlayerCharacter> characters;
            try { characters = PlayerCharacter.allPlayerCharacters; }
            catch (System.Exception e)
            {
                Fault("reading the player characters failed: " + e);
                return;
            }

            /*
            AllPlayerCharacters is a static registry, so null and empty both mean there is nobody to fix (menu, loading) and the next chance is one rescan away.
            */
            if (characters == null || characters.Count == 0)
            {
                _nextScanFrame = Time.frameCount + RescanFrames;
                return;
            }

            // This is reset on every scan, so Report compares the skip count of one full pass
            // rather than a running total.
            _scannedSkipped = 0;
            int found = 0;
            for (int i = 0; i < characters.Count; i++)
            {
                var player = characters[i];
                if (player == null) continue;
                var body = player.gameObject;
                if (body == null) continue;

                try
                {
                    Scan(body);
                    // This counts characters that were scanned, not renderers.
                    found++;
                }
                catch (System.Exception e)
                {
                    Fault("scanning player renderers failed: " + e);
                    // Returning here skips Prune, Report and the rescan delay. That matters
                    // little, because _faulted blocks any further scan.
                    return;
                }
            }

            _nextScanFrame = Time.frameCount + RescanFrames;
            Prune();
            Report(found);
        }

        /*
        Renderers that already have a record are only reasserted; new ones are classified and, if the policy selects them, changed and recorded.
        */
        private void Scan(GameObject body)
        {
            // Passing true includes inactive children. Renderers that are switched off now are
            // still recorded and corrected before they appear.
            var renderers = body.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                if (renderer == null) continue;

                int key = renderer.GetInstanceID();
                MotionRecord record;
                if (_records.TryGetValue(key, out record))
                {
                    Reassert(record);
                    continue;
                }

                var materials = renderer.sharedMaterials;
                int total = 0;
                int withMotion = 0;
                // With no counted materials this stays at int.MinValue, and the skip test below
                // rules that case out through total > 0.
                int maxQueue = int.MinValue;
                bool hidden = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    // Our own material is left out of every count, so a renderer already carrying
                    // it is classified by its game materials alone and the appended motion pass
                    // never counts as an existing one.
                    if (material == null || IsOwnMaterial(material)) continue;
                    total++;
                    if (material.FindPass(MotionPassName) >= 0) withMotion++;
                    if (material.renderQueue > maxQueue) maxQueue = material.renderQueue;
                    var shader = material.shader;
                    if (shader != null && shader.name == HiddenShader) hidden = true;
                }

                bool meshOrSkinned = renderer.TryCast<MeshRenderer>() != null
                    || renderer.TryCast<SkinnedMeshRenderer>() != null;
                var mode = renderer.motionVectorGenerationMode;
                int submeshCount = SubmeshCount(renderer);
                var snapshot = new PlayerRendererMotion
                {
                    MeshOrSkinned = meshOrSkinned,
                    CameraMode = mode == MotionVectorGenerationMode.Camera,
                    Hidden = hidden,
                    MaterialCount = total,
                    MaterialsWithMotionPass = withMotion,
                    MaxRenderQueue = maxQueue,
                    SubmeshCount = submeshCount,
                };
                var action = PlayerMotionPolicy.Classify(in snapshot);
                if (action == PlayerMotionAction.None)
                {
                    /*
                    Counted separately so the reports say why a player has no motion material rather than leaving the skip set opaque. Hidden, non-mesh, transparent and material-less renderers are expected and would drown the log, so they are left out.
                    */
                    if (!hidden && meshOrSkinned && total > 0 && maxQueue <= PlayerMotionPolicy.OpaqueQueueMax
                        && ((withMotion > 0 && withMotion < total)
                            || (withMotion == 0 && (total != 1 || submeshCount != 1))))
                        _scannedSkipped++;
                    continue;
                }

                bool attach = (action & PlayerMotionAction.AttachMotionMaterial) != 0;
                if (attach)
                {
                    EnsureMaterial();

                    /*
                    No material, no record: the renderer's mode is left untouched.
                    */
                    if (_material == null) continue;
                }

                // The mode is switched before the material is appended, and the record is written
                // only after both steps. It stores the mode read before any change, which
                // RestoreAll later puts back.
                if (mode != MotionVectorGenerationMode.Object)
                    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;

                if (attach) Append(renderer);

                // Records are keyed by instance id. A renderer seen again on a later scan only
                // goes through Reassert and is never classified a second time.
                _records[key] = new MotionRecord
                {
                    Key = key,
                    Renderer = renderer,
                    Attached = attach,
                    Promoted = (action & PlayerMotionAction.PromoteToObject) != 0,
                    OriginalMode = mode,
                };
            }
        }

        private static int SubmeshCount(Renderer renderer)
        {
            // A skinned renderer holds its own mesh, while any other renderer takes it from a
            // MeshFilter on the same object.
            Mesh mesh = renderer.TryCast<SkinnedMeshRenderer>()?.sharedMesh;
            if (mesh == null)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            // A renderer with no mesh reports 0 submeshes.
            return mesh != null ? mesh.subMeshCount : 0;
        }

        private static bool IsOwnMaterial(Material material)
        {
            if (material == null) return false;
            string name = material.name;
            // This is a prefix match on the name, so a copy whose name has something added after
            // MaterialName is still recognised as ours.
            if (name == null || name.Length < MaterialName.Length) return false;
            for (int i = 0; i < MaterialName.Length; i++)
                if (name[i] != MaterialName[i]) return false;
            return true;
        }

        /*
        Replaces the sharedMaterials array in one assignment. Renderer.materials would instantiate material copies for the whole character.
        */
        private void Append(Renderer renderer)
        {
            // Reassert can call this for an attached record after the material has been destroyed.
            // In that case nothing is appended.
            if (_material == null) return;

            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // Returning here makes Append idempotent, so Reassert can call it on every scan
                // without stacking copies.
                if (IsOwnMaterial(materials[i])) return;
            }

            var grown = new Material[materials.Length + 1];
            for (int i = 0; i < materials.Length; i++) grown[i] = materials[i];
            grown[materials.Length] = _material;
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(grown);
        }

        /*
        A renderer the game re-enabled or rebuilt keeps its instance id, so it looks known and would silently go uncorrected. Cheap: one comparison and, for attached records, one membership scan.
        */
        private void Reassert(MotionRecord record)
        {
            var renderer = record.Renderer;
            if (renderer == null) return;
            if (renderer.motionVectorGenerationMode != MotionVectorGenerationMode.Object)
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            if (record.Attached) Append(renderer);
        }

        private void EnsureMaterial()
        {
            // _materialReported stops all retries after a failure. Without it, every scan would
            // call Shader.Find again and log the same miss again.
            if (_material != null || _materialReported) return;

            var shader = Shader.Find(ForwardShader);
            /*
            Reported once; after a miss no further attempt is made for the session.
            */
            if (shader == null)
            {
                _materialReported = true;
                _log("shader '" + ForwardShader + "' is not loaded; player motion cannot be corrected");
                return;
            }

            var material = new Material(shader) { name = MaterialName, hideFlags = HideFlags.HideAndDontSave };

            material.DisableKeyword("_ALPHATEST_ON");
            // 2000 is the opaque geometry queue. The appended motion-only material then stays
            // inside the policy's opaque range of 2500 or below.
            material.renderQueue = 2000;

            /*
            Disable every pass whose LightMode tag is not MotionVectors, so only the motion pass renders.
            */
            var modeTag = new ShaderTagId("LightMode");
            var motionTag = new ShaderTagId(MotionPassName);
            var disabled = new System.Collections.Generic.List<string>();
            int passes = shader.passCount;
            for (int pass = 0; pass < passes; pass++)
            {
                var tag = shader.FindPassTagValue(pass, modeTag);
                // Passes with no LightMode tag give an empty name and are skipped below, so they
                // stay enabled. Only tagged passes other than MotionVectors are turned off.
                if (tag == motionTag) continue;
                string name = tag.name;
                if (string.IsNullOrEmpty(name)) continue;
                material.SetShaderPassEnabled(name, false);
                bool seen = false;
                // Several passes can share one LightMode value. Each name is disabled again but
                // listed only once in the log line.
                for (int i = 0; i < disabled.Count && !seen; i++) seen = string.Equals(disabled[i], name);
                if (!seen) disabled.Add(name);
            }

            /*
            Without a MotionVectors pass the material would correct nothing, so it is dropped and the failure reported once.
            */
            if (material.FindPass(MotionPassName) < 0)
            {
                _materialReported = true;
                Object.Destroy(material);
                _log("shader '" + ForwardShader + "' has no usable MotionVectors pass; player motion cannot be corrected");
                return;
            }

            _material = material;
            _log("player motion material: '" + ForwardShader + "' with only " + MotionPassName
                + " enabled (disabled: " + string.Join(", ", disabled) + ")");
        }

        /*
        Drops records whose renderer was destroyed.
        */
        private void Prune()
        {
            _deadKeys.Clear();
            foreach (var pair in _records)
            {
                if (pair.Value.Renderer == null) _deadKeys.Add(pair.Key);
            }

            foreach (var key in _deadKeys) _records.Remove(key);
        }

        private void Report(int characters)
        {
            int attached = 0, promoted = 0;
            foreach (var pair in _records)
            {
                if (pair.Value.Attached) attached++;
                if (pair.Value.Promoted) promoted++;
            }

            if (attached == _lastAttached && promoted == _lastPromoted
                && _scannedSkipped == _lastSkipped && characters == _lastCharacters) return;

            _lastAttached = attached;
            _lastPromoted = promoted;
            _lastSkipped = _scannedSkipped;
            _lastCharacters = characters;
            _log(
                $"player motion vectors: attached the motion-only material to {attached} renderer(s) across {characters} character(s), promoted {promoted} from Camera to Object, skipped {_scannedSkipped} mixed or multi-submesh renderer(s).");
        }

        /*
        Teardown is the commit point for the disable setting too, so every captured renderer mode comes back here. Re-enabling does not require a client restart.
        */
        private void RestoreAll(string reason)
        {
            int restored = 0;
            foreach (var pair in _records)
            {
                var renderer = pair.Value.Renderer;
                if (renderer == null) continue;
                try
                {
                    if (pair.Value.Attached) Detach(renderer);
                    if (renderer.motionVectorGenerationMode != pair.Value.OriginalMode)
                        renderer.motionVectorGenerationMode = pair.Value.OriginalMode;
                    restored++;
                }
                catch (System.Exception e)
                {
                    // A failing renderer does not stop the loop. The other renderers are still
                    // restored, and the records are still cleared afterwards.
                    Fault("restoring a player renderer failed: " + e);
                }
            }

            _records.Clear();
            // Using -1 as a sentinel forces the next Report to log, because no real count equals
            // it.
            _lastAttached = -1;
            _lastPromoted = -1;
            _lastSkipped = -1;
            _lastCharacters = -1;
            // Resetting this to 0 makes the next enabled Tick scan at once instead of waiting up
            // to RescanFrames.
            _nextScanFrame = 0;

            if (restored > 0) _log("player motion vectors restored " + restored + " renderer(s): " + reason);
        }

        private static void Detach(Renderer renderer)
        {
            var materials = renderer.sharedMaterials;
            int kept = 0;
            for (int i = 0; i < materials.Length; i++)
            {
                if (!IsOwnMaterial(materials[i])) kept++;
            }
            // When none of our materials are present, the renderer's array is not reassigned at
            // all.
            if (kept == materials.Length) return;

            var remaining = new Material[kept];
            int at = 0;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (!IsOwnMaterial(material)) remaining[at++] = material;
            }

            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(remaining);
        }

        private void Fault(string reason)
        {
            // Only the first fault is logged, because later failures in the same session would
            // repeat the same message.
            if (_faulted) return;
            _faulted = true;
            _log("player motion vectors stopped for this session: " + reason);
        }

        private sealed class MotionRecord
        {
            internal int Key;
            internal Renderer Renderer;
            internal bool Attached;
            internal bool Promoted;
            internal MotionVectorGenerationMode OriginalMode;
        }
    }
}
