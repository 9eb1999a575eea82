using Mafi.Core.Terrain.Props;
using System;
using System.Collections.Generic;
using System.Reflection;
using ColorRgba = Mafi.ColorRgba;
using Mafi.Unity.Terrain;

namespace ObraTor;

/// <summary>
/// Small renderer-only preview helper.
///
/// This does NOT talk to:
/// - TerrainManager
/// - TerrainPropsManager
/// - TrySpawnPropCmd
/// - TerrainPropData registration
/// - save serialization
/// - selection/query colliders
///
/// It temporarily asks TerrainPropsRenderer to render the candidate prop data.
/// Call Clear() before placing, leaving the mod mode, or deactivating the service.
/// </summary>
internal sealed class RendererOnlyPropPreview
{
    /// <summary>
    /// Holds three independent renderer-only states: one preview prop with its highlight, one hover
    /// highlight, and a set of placed props keyed by prop id.
    /// </summary>
    private readonly TerrainPropsRenderer m_renderer;
    private readonly Mafi.ColorRgba m_highlightColor;
    private readonly int m_highlightScaleBonusPercent;

    private readonly MethodInfo? m_tryGetOrCreateChunkMethod;
    private readonly MethodInfo? m_chunkAddPropMethod;
    private readonly MethodInfo? m_chunkRemovePropMethod;

    private TerrainPropData m_currentHighlightData;
    private TerrainPropData m_currentHoverHighlightData;
    private object? m_currentChunk;
    private ushort m_currentPropInstanceId;
    private ushort m_currentHighlightInstanceId;
    private ushort m_currentHoverHighlightInstanceId;
    private bool m_hasPreview;
    private bool m_hasHighlight;
    private bool m_hasHoverHighlight;
    private readonly Dictionary<TerrainPropId, PlacedPropRendererEntry> m_placedPropInstances =
        new Dictionary<TerrainPropId, PlacedPropRendererEntry>();

    public RendererOnlyPropPreview(TerrainPropsRenderer renderer, Mafi.ColorRgba highlightColor, int highlightScaleBonusPercent)
    {
        m_renderer = renderer;
        m_highlightColor = highlightColor;
        m_highlightScaleBonusPercent = highlightScaleBonusPercent;

        Type rendererType = renderer.GetType();

        // Internal renderer members are looked up once; IsAvailable is false if any is missing,
        // and every public method then does nothing.
        m_tryGetOrCreateChunkMethod = rendererType.GetMethod(
            "tryGetOrCreateChunk",
            BindingFlags.Instance | BindingFlags.NonPublic);

        Type? chunkRendererType = rendererType.GetNestedType(
            "TerrainPropChunkRenderer",
            BindingFlags.NonPublic);

        if (chunkRendererType != null)
        {
            m_chunkAddPropMethod = chunkRendererType.GetMethod(
                "AddProp",
                BindingFlags.Instance | BindingFlags.Public);

            m_chunkRemovePropMethod = chunkRendererType.GetMethod(
                "RemoveProp",
                BindingFlags.Instance | BindingFlags.Public);
        }
    }

    public bool IsAvailable =>
        m_renderer != null
        && m_tryGetOrCreateChunkMethod != null
        && m_chunkAddPropMethod != null
        && m_chunkRemovePropMethod != null;

    /// <summary>
    /// Any previous preview, its highlight and the hover highlight are cleared first, so only one
    /// preview exists at a time.
    /// </summary>
    public void ShowOrMove(TerrainPropData propData)
    {
        Clear();

        if (!IsAvailable)
            return;

        // The second slot receives the out parameter of tryGetOrCreateChunk; reflection writes the
        // chunk back into this array.
        object?[] arguments = new object?[] { propData, null };

        bool found;
        try
        {
            found = (bool)m_tryGetOrCreateChunkMethod!.Invoke(m_renderer, arguments)!;
        }
        catch
        {
            return;
        }

        if (!found || arguments[1] == null)
            return;

        object chunk = arguments[1]!;

        ushort instanceId;
        try
        {
            instanceId = (ushort)m_chunkAddPropMethod!.Invoke(chunk, new object?[] { propData })!;
        }
        catch
        {
            return;
        }

        // Preview state is committed only after AddProp succeeds, so Clear never removes an id
        // that was not added.
        m_currentChunk = chunk;
        m_currentPropInstanceId = instanceId;
        m_hasPreview = true;

        TerrainPropData highlightData = CreateHighlightData(propData);

        // A failed highlight leaves the preview prop shown without a highlight.
        try
        {
            m_currentHighlightInstanceId = m_renderer.AddHighlight(highlightData, m_highlightColor);
            m_currentHighlightData = highlightData;
            m_hasHighlight = true;
        }
        catch
        {
            m_currentHighlightData = default;
            m_currentHighlightInstanceId = 0;
            m_hasHighlight = false;
        }
    }

    /// <summary>
    /// Adds a persistent renderer-only ObraTor prop.
    /// This does not register the prop with save/query systems.
    /// </summary>
    public bool AddPlacedProp(TerrainPropData propData)
    {
        if (!IsAvailable)
            return false;

        // Re-adding the same prop id first removes its old renderer instance, so each id maps to
        // at most one drawn instance.
        RemovePlacedProp(propData);

        object?[] arguments = new object?[] { propData, null };

        bool found;
        try
        {
            found = (bool)m_tryGetOrCreateChunkMethod!.Invoke(m_renderer, arguments)!;
        }
        catch
        {
            return false;
        }

        if (!found || arguments[1] == null)
            return false;

        object chunk = arguments[1]!;

        try
        {
            ushort instanceId = (ushort)m_chunkAddPropMethod!.Invoke(chunk, new object?[] { propData })!;
            m_placedPropInstances[propData.Id] = new PlacedPropRendererEntry(chunk, instanceId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes a persistent renderer-only ObraTor prop.
    /// This does not disturb vanilla props or save/query state.
    /// </summary>
    public bool RemovePlacedProp(TerrainPropData propData)
    {
        return RemovePlacedProp(propData.Id);
    }

    /// <summary>
    /// Removes a persistent renderer-only ObraTor prop by prop id.
    /// This does not disturb vanilla props or save/query state.
    /// </summary>
    public bool RemovePlacedProp(TerrainPropId propId)
    {
        if (!m_placedPropInstances.TryGetValue(propId, out PlacedPropRendererEntry entry))
            return false;

        // The entry is dropped before the renderer call, so a failed removal is not tracked or
        // retried.
        m_placedPropInstances.Remove(propId);

        try
        {
            m_chunkRemovePropMethod!.Invoke(
                entry.Chunk,
                new object?[] { entry.InstanceId });

            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Shows a lightweight renderer-only highlight for a persistent ObraTor prop.
    /// This does not modify save/query collider state.
    /// </summary>
    public bool ShowHoverHighlight(TerrainPropData propData, ColorRgba color)
    {
        // Only one hover highlight is kept; a new one replaces the previous.
        ClearHoverHighlight();

        if (!IsAvailable)
            return false;

        TerrainPropData highlightData = CreateHighlightData(propData);

        try
        {
            m_currentHoverHighlightInstanceId = m_renderer.AddHighlight(highlightData, color);
            m_currentHoverHighlightData = highlightData;
            m_hasHoverHighlight = true;
            return true;
        }
        catch
        {
            m_currentHoverHighlightData = default;
            m_currentHoverHighlightInstanceId = 0;
            m_hasHoverHighlight = false;
            return false;
        }
    }

    public void ClearHoverHighlight()
    {
        if (!m_hasHoverHighlight)
            return;

        try
        {
            m_renderer.RemoveHighlight(m_currentHoverHighlightData, m_currentHoverHighlightInstanceId);
        }
        catch
        {
            // Best-effort cleanup. Never crash UI hover/removal flow.
        }

        // State resets even if removal threw, so the next call starts clean.
        m_currentHoverHighlightData = default;
        m_currentHoverHighlightInstanceId = 0;
        m_hasHoverHighlight = false;
    }

    /// <summary>
    /// Clears the hover highlight too, not only the preview; placed props are left in place.
    /// </summary>
    public void Clear()
    {
        ClearHoverHighlight();
        ClearHighlight();
        ClearPreviewProp();
    }

    private void ClearHighlight()
    {
        if (!m_hasHighlight)
            return;

        try
        {
            m_renderer.RemoveHighlight(m_currentHighlightData, m_currentHighlightInstanceId);
        }
        catch
        {
            // Best-effort cleanup. Never crash the UI/highlight flow over renderer state.
        }

        m_currentHighlightData = default;
        m_currentHighlightInstanceId = 0;
        m_hasHighlight = false;
    }

    private void ClearPreviewProp()
    {
        if (m_hasPreview
            && m_currentChunk != null
            && m_chunkRemovePropMethod != null)
        {
            try
            {
                m_chunkRemovePropMethod.Invoke(
                    m_currentChunk,
                    new object?[] { m_currentPropInstanceId });
            }
            catch
            {
                // Best-effort cleanup. Never crash the mod over renderer cleanup.
            }
        }

        m_currentChunk = null;
        m_currentPropInstanceId = 0;
        m_hasPreview = false;
    }

    private TerrainPropData CreateHighlightData(TerrainPropData propData)
    {
        // A zero bonus returns the prop data unchanged, so the highlight uses the real scale.
        if (m_highlightScaleBonusPercent == 0)
            return propData;

        // Vanilla prop highlights are intentionally based on the prop mesh/part AABB.
        // For thin paths, tall walls, or tall gates, that can look like only a sliver
        // of the asset is highlighted. Use a highlight-only oversized copy so the
        // entire prop reads as selected/previewed. This must never touch save data,
        // renderer data, collider data, or the actual placed prop instance.
        float currentScale = propData.Scale.ToFloat();
        // The scale is multiplied by 100 + bonus, which suggests Percent takes a whole-number
        // percentage; e.g. scale 1.0 with bonus 15 gives 115, read as 115%.
        float highlightScale = currentScale * (100f + m_highlightScaleBonusPercent);

        Mafi.Percent highlightPercent =
            Mafi.PercentExtensions.Percent(highlightScale);

        return new TerrainPropData(
            propData.Proto,
            propData.Variant,
            propData.Position,
            propData.PlacedAtHeight,
            highlightPercent,
            propData.RotationYaw,
            propData.RotationPitch,
            propData.RotationRoll,
            propData.PlacementHeightOffset);
    }

    /// <summary>
    /// Pairs the renderer chunk with the instance id RemoveProp needs for a placed prop.
    /// </summary>
    private readonly struct PlacedPropRendererEntry
    {
        public readonly object Chunk;
        public readonly ushort InstanceId;

        public PlacedPropRendererEntry(object chunk, ushort instanceId)
        {
            Chunk = chunk;
            InstanceId = instanceId;
        }
    }
}
