/*
 * Takes temporary control of a URP asset's render scale and MSAA and of each camera's
 * antialiasing, depth, post-processing and dynamic-resolution settings. The first call for an
 * asset snapshots it, and Apply snapshots each camera the first time it sees it, writes the owned
 * values and marks what it wrote. EnsureApplied compares live values and calls Apply only on
 * drift. Restore, Forget and a switch to another asset put back only snapshots marked as written,
 * while PruneDestroyed drops entries whose objects are gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BigScale;

// Records the original camera and URP asset values before writing the owned ones, so that every
// write can be restored later.
internal sealed class GraphicsOwnership
{
    /// <summary>
    /// Snapshot of the single asset currently owned; null means nothing is owned, which Owned
    /// mirrors.
    /// </summary>
    private AssetState? _asset;
    private readonly Action<string> _log;
    private readonly List<CameraState> _cameras = new();

    internal GraphicsOwnership(Action<string> log)
    {
        _log = log;
    }

    internal bool Owned { get; private set; }

    internal UniversalRenderPipelineAsset? Asset
    {
        get { return _asset?.Asset; }
    }

    internal float OriginalRenderScale
    {
        // Falls back to 1, like OriginalMsaaSampleCount, when no asset is owned.
        get { return _asset?.RenderScale ?? 1f; }
    }

    internal int OriginalMsaaSampleCount
    {
        get { return _asset?.MsaaSampleCount ?? 1; }
    }

    internal bool IsAsset(UniversalRenderPipelineAsset asset)
    {
        return _asset is not null && _asset.Asset == asset;
    }

    internal void Acquire(UniversalRenderPipelineAsset asset, Camera camera, UniversalAdditionalCameraData additional, float scale,
        bool ownScale, bool useUrpTemporalAA)
    {
        // Switching to another asset restores the previous one first, so at most one asset
        // snapshot exists at a time.
        if (_asset is not null && _asset.Asset != asset)
        {
            RestoreAsset();
            _asset = null;
        }

        if (_asset is null)
        {
            // Taken only once per asset, so later calls cannot record owned values as the
            // originals.
            _asset = new AssetState
            {
                Asset = asset,
                RenderScale = asset.renderScale,
                MsaaSampleCount = asset.msaaSampleCount,
            };
            _log(ownScale
                ? $"BigScale takes ownership of the scene scale: original scale={asset.renderScale:F4} " +
                  $"msaa={asset.msaaSampleCount} upscalingFilter={asset.upscalingFilter} (left unchanged)."
                : $"BigScale takes ownership of the camera temporal inputs: scale={asset.renderScale:F4} stays " +
                  $"scene-owned (XR session), msaa={asset.msaaSampleCount} " +
                  $"upscalingFilter={asset.upscalingFilter} (left unchanged).");
        }

        UpdateOwned();
        // By now _asset matches, so Apply goes straight to writing instead of calling back into
        // Acquire.
        Apply(asset, camera, additional, scale, ownScale, useUrpTemporalAA);
    }

    internal void Apply(UniversalRenderPipelineAsset asset, Camera camera, UniversalAdditionalCameraData additional, float scale,
        bool ownScale, bool useUrpTemporalAA)
    {
        // A missing or different asset goes through Acquire, which calls back here exactly once
        // with a matching snapshot.
        if (_asset is null || _asset.Asset != asset)
        {
            Acquire(asset, camera, additional, scale, ownScale, useUrpTemporalAA);
            return;
        }

        var state = Find(camera);
        // A camera is snapshotted when first seen or when its additional data object changed; the
        // old snapshot is restored first and entries for destroyed cameras are dropped along with
        // it.
        if (state is null || state.Additional != additional)
        {
            if (state is not null)
            {
                RestoreCamera(state);
            }

            _cameras.RemoveAll(existing => existing.Camera == camera || existing.Camera == null);
            state = new CameraState
            {
                Camera = camera,
                Additional = additional,
                AllowDynamicResolution = camera.allowDynamicResolution,
                RenderPostProcessing = additional.renderPostProcessing,
                RequiresDepthTexture = additional.requiresDepthTexture,
                RequiresColorTexture = additional.requiresColorTexture,
                Antialiasing = additional.antialiasing,
            };
            _cameras.Add(state);
            _log(
                $"temporal input snapshot camera={camera.name} id={camera.GetInstanceID()} " +
                $"postProcessing={state.RenderPostProcessing} aa={state.Antialiasing} " +
                $"depth={state.RequiresDepthTexture} dynamicResolution={state.AllowDynamicResolution}.");
        }

        // The Written flags gate restoring: RestoreAsset and RestoreCamera only put back what
        // Apply actually touched.
        if (_asset is not null)
        {
            _asset.Written = true;
        }

        // When scale stays scene-owned it is never written and ScaleWritten stays false, so
        // restoring leaves it alone.
        if (ownScale)
        {
            asset.renderScale = scale;
            if (_asset is not null)
            {
                _asset.ScaleWritten = true;
            }
        }

        // MSAA is forced to one sample whatever ownScale is, and RestoreAsset always puts the
        // snapshot value back.
        asset.msaaSampleCount = 1;

        // requiresColorTexture is snapshotted and restored but never written here.
        additional.antialiasing = useUrpTemporalAA
            ? AntialiasingMode.TemporalAntiAliasing
            : AntialiasingMode.None;
        additional.requiresDepthTexture = true;
        additional.renderPostProcessing = true;
        camera.allowDynamicResolution = false;
        state.Written = true;
        UpdateOwned();
    }

    // Reasserts the owned values only when they drifted.
    internal bool EnsureApplied(UniversalRenderPipelineAsset asset, Camera camera, UniversalAdditionalCameraData additional,
        float scale, bool ownScale, bool useUrpTemporalAA)
    {
        if (_asset is null || _asset.Asset != asset)
        {
            Acquire(asset, camera, additional, scale, ownScale, useUrpTemporalAA);
            return true;
        }

        var currentScale = asset.renderScale;
        var currentMsaa = asset.msaaSampleCount;
        var expectedAa = useUrpTemporalAA
            ? AntialiasingMode.TemporalAntiAliasing
            : AntialiasingMode.None;
        // Camera settings are checked only for cameras with a snapshot; a camera without one is
        // brought in only if scale or MSAA drifted.
        var cameraDrift = Find(camera) is not null
                      && (additional.antialiasing != expectedAa ||
                          !additional.requiresDepthTexture ||
                          !additional.renderPostProcessing ||
                          camera.allowDynamicResolution);
        // With an owned scale of 0.5, a reading of 0.5000005 is within tolerance, while 0.75
        // counts as drift.
        var scaleDrift = ownScale && Math.Abs(currentScale - scale) > 0.000001f;
        if (!scaleDrift && currentMsaa == 1 && !cameraDrift)
        {
            return false;
        }

        // The log reports one cause: camera drift first, then scale, then MSAA. It is composed
        // before Apply so it shows the drifted values.
        var message = cameraDrift
                 ? $"camera {camera.name} drifted to aa={additional.antialiasing} " +
                   $"depth={additional.requiresDepthTexture} post={additional.renderPostProcessing} " +
                   $"dynamicResolution={camera.allowDynamicResolution}; reasserted the owned requests."
                 : scaleDrift
                     ? $"the scene drifted to scale={currentScale:F4} msaa={currentMsaa}; " +
                       $"reasserted scale={scale:F4} msaa=1."
                     : $"the scene drifted to msaa={currentMsaa}; reasserted msaa=1.";
        Apply(asset, camera, additional, scale, ownScale, useUrpTemporalAA);
        _log(message);
        return true;
    }

    private void UpdateOwned()
    {
        Owned = _asset is not null;
    }

    /// <summary>
    /// Unity's overloaded == makes destroyed cameras equal null, so their stale entries never
    /// match.
    /// </summary>
    private CameraState? Find(Camera camera)
    {
        foreach (var state in _cameras)
        {
            if (state.Camera != null && state.Camera == camera)
            {
                return state;
            }
        }

        return null;
    }

    private void RestoreCamera(CameraState state)
    {
        if (!state.Written)
        {
            return;
        }

        // Destroyed objects cannot be written back, so their snapshot is left unrestored.
        if (state.Camera == null || state.Additional == null)
        {
            return;
        }

        state.Camera.allowDynamicResolution = state.AllowDynamicResolution;
        state.Additional.renderPostProcessing = state.RenderPostProcessing;
        state.Additional.requiresDepthTexture = state.RequiresDepthTexture;
        state.Additional.requiresColorTexture = state.RequiresColorTexture;
        state.Additional.antialiasing = state.Antialiasing;
        state.Written = false;
    }

    private void RestoreAsset()
    {
        // Nothing is put back if Apply never wrote the asset or the asset has been destroyed.
        if (_asset is null || !_asset.Written || _asset.Asset == null)
        {
            return;
        }

        if (_asset.ScaleWritten)
        {
            _asset.Asset.renderScale = _asset.RenderScale;
        }

        _asset.Asset.msaaSampleCount = _asset.MsaaSampleCount;
        _asset.Written = false;
        _asset.ScaleWritten = false;
    }

    internal void Restore()
    {
        foreach (var state in _cameras)
        {
            RestoreCamera(state);
        }

        // Cleared after restoring, so the next Apply takes fresh snapshots.
        _cameras.Clear();
        RestoreAsset();
        _asset = null;
        Owned = false;
    }

    internal void Forget(Camera camera)
    {
        // Walks backwards so RemoveAt never shifts an entry that is still to be visited; destroyed
        // cameras are removed as well.
        for (int index = _cameras.Count - 1; index >= 0; index -= 1)
        {
            var state = _cameras[index];
            if (state.Camera == camera || state.Camera == null)
            {
                RestoreCamera(state);
                _cameras.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Removes dead entries without restoring, since their objects can no longer be written.
    /// </summary>
    internal void PruneDestroyed()
    {
        for (int index = _cameras.Count - 1; index >= 0; index -= 1)
        {
            var state = _cameras[index];
            if (state.Camera == null || state.Additional == null)
            {
                _cameras.RemoveAt(index);
            }
        }
    }

    private sealed class CameraState
    {
        internal Camera? Camera;
        internal UniversalAdditionalCameraData? Additional;
        internal bool AllowDynamicResolution;
        internal bool RenderPostProcessing;
        internal bool RequiresDepthTexture;
        internal bool RequiresColorTexture;
        internal AntialiasingMode Antialiasing;
        /// <summary>
        /// Set by Apply once the camera's owned values are written and cleared by RestoreCamera
        /// after they are put back.
        /// </summary>
        internal bool Written;
    }

    private sealed class AssetState
    {
        internal UniversalRenderPipelineAsset? Asset;
        internal float RenderScale;
        internal int MsaaSampleCount;
        internal bool Written;
        /// <summary>
        /// True only once Apply has written an owned render scale, so scene-owned scale is never
        /// overwritten on restore.
        /// </summary>
        internal bool ScaleWritten;
    }
}
