/*
 * Adds and removes single vanilla dense terrain detail instances by reaching private members of
 * the terrain renderer through reflection. The constructor caches three private field handles.
 * TryAddDetail turns a detail layer id into a layer index (FindDetailIndex) and a tile into a
 * renderer chunk (GetRendererChunkForTile), calls the chunk's private addDetail, refreshes that
 * layer's render buffers and returns an Instance; TryRemoveDetail later uses that Instance to call
 * removeDetail. ShowOrMovePreview and ClearPreview keep at most one such instance as a preview in
 * m_hasPreviewInstance and m_previewInstance. Most failures come back as false or an error string
 * instead of an exception.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core.Products;
using Mafi.Unity;
using Mafi.Unity.Terrain;
using System;
using System.Reflection;
using ID = Mafi.Core.Prototypes.Proto.ID;

namespace ObraTor;

/// <summary>
/// Bridge to vanilla dense terrain details.
///
/// Dense details live in terrain renderer chunk slots and are added and removed via:
///
///   TerrainRendererChunk.addDetail(detailIndex, tile, tileInChunk)
///   TerrainRendererChunk.removeDetail(detailIndex, instanceId)
///
/// This bridge is intentionally private and tile-based.
/// It supports the ObraTor dense preview path.
/// </summary>
[GlobalDependency(RegistrationMode.AsEverything, false, false)]
public sealed class DenseDetailVanillaBridge
{
    /// <summary>
    /// Handle to one added detail. Chunk, DetailIndex and InstanceId are what TryRemoveDetail
    /// needs; layer id and tile let ShowOrMovePreview tell whether the preview is already in place.
    /// A default Instance has a null Chunk, so TryRemoveDetail returns false for it.
    /// </summary>
    public readonly struct Instance
    {
        public readonly object Chunk;
        public readonly string DetailLayerId;
        public readonly int TileX;
        public readonly int TileY;
        public readonly int DetailIndex;
        public readonly ushort InstanceId;

        public Instance(
            object chunk,
            string detailLayerId,
            int tileX,
            int tileY,
            int detailIndex,
            ushort instanceId)
        {
            Chunk = chunk;
            DetailLayerId = detailLayerId;
            TileX = tileX;
            TileY = tileY;
            DetailIndex = detailIndex;
            InstanceId = instanceId;
        }
    }

    private readonly TerrainRenderer m_terrainRenderer;
    /// <summary>
    /// Any of these can be null if the field name is not found; the lookups that use them then
    /// return -1 or null, and TryAddDetail reports an error.
    /// </summary>
    private readonly FieldInfo? m_renderChunksField;
    private readonly FieldInfo? m_chunksRendererField;
    private readonly FieldInfo? m_detailLayersField;

    /// <summary>
    /// This flag, not the struct contents, marks whether m_previewInstance holds a live detail.
    /// </summary>
    private bool m_hasPreviewInstance;
    private Instance m_previewInstance;

    public DenseDetailVanillaBridge(TerrainRenderer terrainRenderer)
    {
        m_terrainRenderer = terrainRenderer;

        Type type = typeof(TerrainRenderer);

        m_renderChunksField = type.GetField(
            "m_renderChunks",
            BindingFlags.Instance | BindingFlags.NonPublic);

        m_chunksRendererField = type.GetField(
            "m_chunksRenderer",
            BindingFlags.Instance | BindingFlags.NonPublic);

        m_detailLayersField = type.GetField(
            "m_detailLayers",
            BindingFlags.Instance | BindingFlags.NonPublic);

        m_hasPreviewInstance = false;
        m_previewInstance = default;
    }

    /// <summary>
    /// Show or move a private dense detail preview at the same detail layer and tile.
    /// If the selected detail layer or tile changed, the old preview is removed first.
    /// </summary>
    public void ShowOrMovePreview(
        ID detailLayerId,
        Tile2i tile)
    {
        // The same layer and tile as the current preview return at once, so calling this every
        // frame at one tile does not remove and re-add the detail.
        if (m_hasPreviewInstance)
        {
            Instance current = m_previewInstance;

            if (current.DetailLayerId == detailLayerId.Value
                && current.TileX == tile.X
                && current.TileY == tile.Y)
            {
                return;
            }
        }

        // The old preview is always removed before adding, so at most one exists; if the add then
        // fails, no preview remains.
        ClearPreview();

        if (TryAddDetail(detailLayerId, tile, out Instance instance, out string error))
        {
            m_previewInstance = instance;
            m_hasPreviewInstance = true;
        }
        else
        {
            Log.Warning("ObraTor dense detail preview failed: " + error);
        }
    }

    /// <summary>
    /// Remove the private dense detail preview if one exists.
    /// </summary>
    public void ClearPreview()
    {
        if (!m_hasPreviewInstance)
            return;

        // The stored state is reset whatever TryRemoveDetail returns.
        TryRemoveDetail(m_previewInstance);

        m_previewInstance = default;
        m_hasPreviewInstance = false;
    }

    /// <summary>
    /// Low-level vanilla dense detail add.
    /// TerrainRendererChunk.addDetail(...) receives the tile as a Tile2i together
    /// with its position inside the chunk.
    /// </summary>
    public bool TryAddDetail(
        ID detailLayerId,
        Tile2i tile,
        out Instance instance,
        out string error)
    {
        // The out values are set first, so every false return leaves a default instance and a
        // message in error.
        instance = default;
        error = "";

        int detailIndex = FindDetailIndex(detailLayerId);
        if (detailIndex < 0)
        {
            error = "Could not find vanilla terrain detail layer: " + detailLayerId.Value;
            return false;
        }

        object? chunk = GetRendererChunkForTile(tile);
        if (chunk == null)
        {
            error = "Could not resolve TerrainRendererChunk for tile: " + tile.ToString();
            return false;
        }

        MethodInfo? addDetailMethod = chunk.GetType().GetMethod(
            "addDetail",
            BindingFlags.Instance | BindingFlags.NonPublic);

        if (addDetailMethod == null)
        {
            error = "Could not find TerrainRendererChunk.addDetail.";
            return false;
        }

        // addDetail takes the tile both as a world tile and as a position inside its chunk.
        TileInChunk256 tileInChunk = TileInChunk256.FromTile(tile);

        object? result;
        try
        {
            result = addDetailMethod.Invoke(
                chunk,
                new object?[]
                {
                    detailIndex,
                    tile,
                    tileInChunk
                });

            // This call sits inside the try, so an exception from the buffer refresh also ends in
            // false with an error message.
            TryUpdateDetailRenderBuffers(chunk, detailIndex);
        }
        catch (Exception ex)
        {
            error = "addDetail failed: " + Unwrap(ex);
            return false;
        }

        if (result == null)
        {
            error = "addDetail returned null.";
            return false;
        }

        // The result's type is not known at compile time, so InstanceId is read as a public or
        // private field by reflection.
        FieldInfo? resultField = result.GetType().GetField(
            "InstanceId",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (resultField == null)
        {
            error = "addDetail returned result, but InstanceId field was not found.";
            return false;
        }

        // Unboxed as ushort to match Instance.InstanceId and the argument removeDetail is later
        // given.
        ushort instanceId = (ushort)resultField.GetValue(result)!;

        instance = new Instance(
            chunk,
            detailLayerId.Value,
            tile.X,
            tile.Y,
            detailIndex,
            instanceId);

        return true;
    }

    /// <summary>
    /// Walks chunk.m_terrainDetails[detailIndex], then its ValueOrNull, then calls
    /// UpdateRenderBuffers on it. Any missing field, null value or out-of-range index makes it
    /// return without a message. It runs after both add and remove so the change is drawn.
    /// </summary>
    private static void TryUpdateDetailRenderBuffers(
        object chunk,
        int detailIndex)
    {
        if (chunk == null)
            return;

        FieldInfo? detailsField = chunk.GetType().GetField(
            "m_terrainDetails",
            BindingFlags.Instance | BindingFlags.NonPublic);

        if (detailsField == null)
            return;

        if (detailsField.GetValue(chunk) is not Array details)
            return;

        // Guards the array read, e.g. index 5 on a 5-element array returns early.
        if (detailIndex < 0 || detailIndex >= details.Length)
            return;

        object? detailListHolder = details.GetValue(detailIndex);
        if (detailListHolder == null)
            return;

        object? detailList = null;

        // ValueOrNull is tried as a property first and as a field only if no property exists.
        PropertyInfo? valueOrNullProperty = detailListHolder.GetType().GetProperty(
            "ValueOrNull",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (valueOrNullProperty != null)
        {
            detailList = valueOrNullProperty.GetValue(detailListHolder, null);
        }
        else
        {
            FieldInfo? valueOrNullField = detailListHolder.GetType().GetField(
                "ValueOrNull",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (valueOrNullField != null)
                detailList = valueOrNullField.GetValue(detailListHolder);
        }

        if (detailList == null)
            return;

        MethodInfo? updateRenderBuffers = detailList.GetType().GetMethod(
            "UpdateRenderBuffers",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (updateRenderBuffers != null)
            updateRenderBuffers.Invoke(detailList, null);
    }

    /// <summary>
    /// Low-level vanilla dense detail remove.
    /// TerrainRendererChunk.removeDetail(detailIndex, instanceId)
    /// </summary>
    public bool TryRemoveDetail(Instance instance)
    {
        // A default or never-filled Instance stops here with false.
        if (instance.Chunk == null)
            return false;

        MethodInfo? removeDetailMethod = instance.Chunk.GetType().GetMethod(
            "removeDetail",
            BindingFlags.Instance | BindingFlags.NonPublic);

        if (removeDetailMethod == null)
            return false;

        // Any exception from removeDetail or the buffer refresh is swallowed and reported only as
        // false.
        try
        {
            removeDetailMethod.Invoke(
                instance.Chunk,
                new object?[]
                {
                    instance.DetailIndex,
                    instance.InstanceId
                });

            TryUpdateDetailRenderBuffers(instance.Chunk, instance.DetailIndex);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Linear search over m_detailLayers through its Length property and int indexer. Returns the
    /// position of the first entry that is a DetailLayerSpecProto with a matching Id, else -1.
    /// Example: layers [A, B, C] and id B give 1. Entries of other types are skipped.
    /// </summary>
    private int FindDetailIndex(ID detailLayerId)
    {
        if (m_detailLayersField == null)
            return -1;

        object? detailLayers = m_detailLayersField.GetValue(m_terrainRenderer);
        if (detailLayers == null)
            return -1;

        Type detailLayersType = detailLayers.GetType();
        PropertyInfo? lengthProperty = detailLayersType.GetProperty(
            "Length",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (lengthProperty == null)
            return -1;

        MethodInfo? itemMethod = null;
        MethodInfo[] methods = detailLayersType.GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // get_Item can be overloaded, so only the overload with a single int parameter is taken.
        foreach (MethodInfo method in methods)
        {
            if (method.Name != "get_Item")
                continue;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(int))
            {
                itemMethod = method;
                break;
            }
        }

        if (itemMethod == null)
            return -1;

        // Exceptions from the Length read or the indexer call below are not caught here.
        int length = (int)lengthProperty.GetValue(detailLayers, null)!;

        for (int i = 0; i < length; i++)
        {
            object? layer = itemMethod.Invoke(detailLayers, new object[] { i });

            if (layer is DetailLayerSpecProto proto && proto.Id == detailLayerId)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Asks the private chunks renderer for GetChunkIndex(tile), unwraps the result's Value and
    /// uses it as an index into m_renderChunks. Returns null if any member is missing, a value is
    /// null or the index is out of range.
    /// </summary>
    private object? GetRendererChunkForTile(Tile2i tile)
    {
        if (m_renderChunksField == null)
            return null;

        Array? renderChunks = m_renderChunksField.GetValue(m_terrainRenderer) as Array;
        if (renderChunks == null)
            return null;

        object? chunksRenderer = m_chunksRendererField != null
            ? m_chunksRendererField.GetValue(m_terrainRenderer)
            : null;

        if (chunksRenderer == null)
            return null;

        MethodInfo? getChunkIndexMethod = null;
        MethodInfo[] methods = chunksRenderer.GetType().GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Only the GetChunkIndex overload taking exactly one Tile2i is used.
        foreach (MethodInfo method in methods)
        {
            if (method.Name != "GetChunkIndex")
                continue;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Tile2i))
            {
                getChunkIndexMethod = method;
                break;
            }
        }

        if (getChunkIndexMethod == null)
            return null;

        // This call is not wrapped in a try, so an exception here reaches the caller of
        // TryAddDetail.
        object? maybeIndex = getChunkIndexMethod.Invoke(chunksRenderer, new object[] { tile });
        if (maybeIndex == null)
            return null;

        // Value is tried as a field first, then as a property.
        object? rawIndex = null;
        FieldInfo? valueField = maybeIndex.GetType().GetField(
            "Value",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (valueField != null)
        {
            rawIndex = valueField.GetValue(maybeIndex);
        }
        else
        {
            PropertyInfo? valueProperty = maybeIndex.GetType().GetProperty(
                "Value",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (valueProperty != null)
                rawIndex = valueProperty.GetValue(maybeIndex, null);
        }

        if (rawIndex == null)
            return null;

        // Convert.ToInt32 accepts whatever integer type Value holds.
        int index = Convert.ToInt32(rawIndex);

        // Negative or too-large indices give null, e.g. index 64 with 64 chunks.
        if (index < 0 || index >= renderChunks.Length)
            return null;

        return renderChunks.GetValue(index);
    }

    /// <summary>
    /// Invoke wraps thrown exceptions in TargetInvocationException, so the inner exception's type
    /// and message are reported when present.
    /// </summary>
    private static string Unwrap(Exception ex)
    {
        if (ex is TargetInvocationException tie && tie.InnerException != null)
        {
            return tie.InnerException.GetType().FullName + ": " + tie.InnerException.Message;
        }

        return ex.GetType().FullName + ": " + ex.Message;
    }
}
