/*
 * Draws one mesh as several index ranges (sub-meshes), each with a front material and an optional
 * back material, and hit-tests it per sub-mesh. Sub-meshes refer to materials by position in the
 * shared materialEntries list, which GetMaterialIndex grows, RemoveUnusedMaterials trims or leaves
 * with null holes, and DisconnectMaterial empties when materials are disposed. OnUpdate reacts to
 * disposed meshes and materials and to material changes, and CollectRenderingItems then creates or
 * reuses one pooled rendering item per sub-mesh side. Those items are refreshed only when the mesh
 * version, a material version or the dirty flags show a change. The local bounding box is either
 * the mesh's box or the union of sub-mesh boxes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Scene node that pairs one shared Mesh with a list of SubMesh index ranges; each sub-mesh may own
/// a FrontRenderingItem and a BackRenderingItem, which this node takes from and returns to the
/// pool.
/// </summary>
public class MultiMaterialModelNode : RenderedNode, IRayHitTestedObject
{
    /// <summary>
    /// Null after DisconnectMesh; every method that reads the mesh checks for this.
    /// </summary>
    private Mesh? _mesh;
    /// <summary>
    /// Cached copy of the mesh index count, used by UpdateRenderingItemMesh to clamp each
    /// sub-mesh's drawn range; it is reset to 0 when the mesh is disconnected.
    /// </summary>
    private int _meshIndexCount;
    /// <summary>
    /// Position in this list is the material index stored in SubMesh.MaterialIndex and
    /// BackMaterialIndex, so entries are nulled rather than removed when later indices must stay
    /// valid. FoundUpdateVersion holds the material Version seen at the last collection; -1 forces
    /// an effect update.
    /// </summary>
    internal List<(Material? Material, int FoundUpdateVersion)> materialEntries;
    /// <summary>
    /// Rebuilt on every CollectRenderingItems call, parallel to materialEntries, holding the
    /// rendering layer for each material or null for an empty slot.
    /// </summary>
    private List<RenderingLayer?> _materialRenderingLayers;
    /// <summary>
    /// Scratch list reused by RemoveUnusedMaterials to count how many sub-mesh sides use each
    /// material index.
    /// </summary>
    private List<int>? _materialsUsageCounters;
    /// <summary>
    /// True when materialEntries may contain a null hole, so GetMaterialIndex searches for a free
    /// slot before appending.
    /// </summary>
    private bool _materialNotSetIsAdded;
    /// <summary>
    /// Sub-meshes in draw and hit-test order; GetSubMeshHitTestResult returns the index into this
    /// list.
    /// </summary>
    private List<SubMesh> _subMeshes;
    /// <summary>
    /// Set when a material was added or a sub-mesh index change needs a full refresh; it makes the
    /// next CollectRenderingItems update the effects of every item, and is cleared at its end.
    /// </summary>
    private bool _isDirty_materials;
    private bool _calculateActualBoundingBox;
 
    /// <summary>
    /// CalculateActualBoundingBox should be set to true to calculate cull bounding box that contains vertices from subMeshes that only draw subsets of vertices.
    /// Default value is false - in this case the _mesh.BoundingBox will be used for the local _boundingBox
    /// </summary>
    public bool CalculateActualBoundingBox
    {
        get { return _calculateActualBoundingBox; }
        set
        {
            if (_calculateActualBoundingBox == value)
                return;

            _calculateActualBoundingBox = value;
            // Turning the option on recomputes the union of sub-mesh boxes through
            // UpdateLocalBoundingBox, which also sends the change notification; turning it off
            // writes the mesh box directly.
            if (value)
                UpdateLocalBoundingBox();
            else
            {
                if (_mesh != null)
                    localBoundingBox = _mesh.BoundingBox;
                else
                    localBoundingBox = BoundingBox.Undefined;
            }
        }
    }

    /// <summary>
    /// Starts at -1, so the first CollectRenderingItems call refreshes vertex and index data for
    /// any mesh version other than -1.
    /// </summary>
    private int _lastProcessedMeshVersion = -1;

    /// <summary>
    /// Creates a node with no materials and no sub-meshes; nothing is drawn until AddSubMesh is
    /// called.
    /// </summary>
    public MultiMaterialModelNode(Mesh mesh, string? name = null)
        : base(name)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        _mesh = mesh;
        _meshIndexCount = (int)mesh.IndexCount;

        materialEntries = new List<(Material? Material, int FoundUpdateVersion)>();
        _materialRenderingLayers = new List<RenderingLayer?>();

        _subMeshes = new List<SubMesh>();
    }

    /// <summary>
    /// Materials keep their array order, so the MaterialIndex values already stored in the given
    /// sub-meshes point into this list.
    /// </summary>
    public MultiMaterialModelNode(Mesh mesh, Material[] materials, SubMesh[] subMeshes, string? name = null)
        : base(name)
    {
        if (mesh == null)
            throw new ArgumentNullException(nameof(mesh));

        _mesh = mesh;
        _meshIndexCount = (int)mesh.IndexCount;

        materialEntries = new List<(Material? Material, int FoundUpdateVersion)>(materials.Length);

        for (int i = 0; i < materials.Length; i++)
        {
            // A FoundUpdateVersion of -1 makes the first collection apply each material's effect.
            materialEntries.Add((materials[i], -1));
        }

        _materialRenderingLayers = new List<RenderingLayer?>(materials.Length);

        int subMeshCount = subMeshes.Length;
        _subMeshes = new List<SubMesh>(subMeshCount);

        for (int i = 0; i < subMeshCount; i++)
        {
            var subMesh = subMeshes[i];
            _subMeshes.Add(subMesh);
            subMesh.SetParentNode(this);
        }

        // CalculateActualBoundingBox is still false at this point, so this takes the mesh's own
        // bounding box.
        localBoundingBox = GetActualBoundingBox();
    }

    public SubMesh AddSubMesh(int startIndexLocation, int indexCount, Material? material = null, Material? backMaterial = null, string? subMeshName = null)
    {
        // An undefined box tells the overload below to compute the sub-mesh box itself when actual
        // bounding boxes are used.
        return AddSubMesh(startIndexLocation, indexCount, BoundingBox.Undefined, material, backMaterial, subMeshName);
    }

    /// <summary>
    /// Validates the index range against the mesh and registers both materials, adding them to
    /// materialEntries if new. Example: with 300 mesh indices, start 240 and count 60 pass, while
    /// count 61 throws.
    /// </summary>
    public SubMesh AddSubMesh(int startIndexLocation, int indexCount, BoundingBox subMeshBoundingBox, Material? material = null, Material? backMaterial = null, string? subMeshName = null)
    {
        if (_mesh == null)
            throw new ObjectDisposedException(nameof(_mesh));

        // A sub-mesh may have only a back material, in which case its front side gets index -1 and
        // draws nothing.
        if (material == null && backMaterial == null)
            throw new ArgumentNullException(nameof(material), "AddSubMesh cannot be called with both material and backMaterial set to null");

        if (startIndexLocation < 0 || startIndexLocation >= _mesh.IndexCount)
            throw new ArgumentOutOfRangeException(nameof(startIndexLocation));

        if (indexCount < 0 || (startIndexLocation + indexCount > _mesh.IndexCount))
            throw new ArgumentOutOfRangeException(nameof(indexCount));

        // GetMaterialIndex returns -1 for a null material and appends unknown materials, so this
        // call can grow materialEntries.
        var subMesh = new SubMesh(GetMaterialIndex(material), startIndexLocation, indexCount, subMeshName);

        if (!subMeshBoundingBox.IsUndefined)
            subMesh.BoundingBox = subMeshBoundingBox;

        if (backMaterial != null)
        {
            int backMaterialIndex = GetMaterialIndex(backMaterial);
            subMesh.BackMaterialIndex = backMaterialIndex;
        }

        _subMeshes.Add(subMesh);
        subMesh.SetParentNode(this);

        // With actual bounding boxes on, the local box is grown by this sub-mesh only, not
        // recomputed from all sub-meshes; an explicit box is added as given, and an undefined one
        // is computed by the sub-mesh first.
        if (CalculateActualBoundingBox && subMeshBoundingBox.IsUndefined)
        {
            subMesh.UpdateBoundingBox();

            if (subMesh.BoundingBox != BoundingBox.Undefined)
                localBoundingBox.Add(subMesh.BoundingBox);
        }
        else if (CalculateActualBoundingBox)
        {
            localBoundingBox.Add(subMeshBoundingBox);
        }

        // MaterialChanged leads the next update and collection to build rendering items for the
        // new sub-mesh.
        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

        return subMesh;
    }
    
    /// <summary>
    /// Adds an existing SubMesh as is: its material indices are not checked here, and
    /// FixMaterialIndex only warns about bad ones during collection. Re-adding a sub-mesh already
    /// owned by this node does nothing.
    /// </summary>
    public void AddSubMesh(SubMesh subMeshToAdd)
    {
        if (subMeshToAdd.ParentNode != null)
        {
            if (subMeshToAdd.ParentNode == this)
                return;

            throw new InvalidOperationException("The specified SubMesh cannot be added because it was already added to another MultiMaterialModelNode");
        }

        _subMeshes.Add(subMeshToAdd);
        subMeshToAdd.SetParentNode(this);

        if (CalculateActualBoundingBox)
        {
            var subMeshBoundingBox = subMeshToAdd.BoundingBox;
            if (subMeshBoundingBox.IsUndefined)
            {
                subMeshToAdd.UpdateBoundingBox();

                if (subMeshToAdd.BoundingBox != BoundingBox.Undefined)
                    localBoundingBox.Add(subMeshToAdd.BoundingBox);
            }
            else
            {
                localBoundingBox.Add(subMeshBoundingBox);
            }
        }

        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
    }

    /// <summary>
    /// Returns false when the sub-mesh is not in this node's list. On success its pooled rendering
    /// items are returned, it is detached, and unused materials are pruned unless asked not to.
    /// </summary>
    public bool RemoveSubMesh(SubMesh subMeshToRemove, bool removeUnusedMaterials = true)
    {
        if (subMeshToRemove.ParentNode != null && subMeshToRemove.ParentNode != this)
            throw new InvalidOperationException("The specified SubMesh cannot be removed because it was added to another MultiMaterialModelNode");

        bool success = _subMeshes.Remove(subMeshToRemove);

        if (success)
        {
            // If the SubMesh has some rendering items, then we need to dispose them
            if (subMeshToRemove.FrontRenderingItem != null)
            {
                subMeshToRemove.FrontRenderingItem.ReturnObject();
                subMeshToRemove.FrontRenderingItem = null;
            }

            if (subMeshToRemove.BackRenderingItem != null)
            {
                subMeshToRemove.BackRenderingItem.ReturnObject();
                subMeshToRemove.BackRenderingItem = null;
            }
            
            subMeshToRemove.SetParentNode(null);


            if (removeUnusedMaterials)
                RemoveUnusedMaterials();

            // Unlike AddSubMesh, removal recomputes the whole box, because a union cannot be
            // shrunk incrementally.
            UpdateLocalBoundingBox();

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }

        return success;
    }


    /// <summary>
    /// GetMesh returns the Mesh used in the current MultiMaterialModelNode
    /// </summary>
    /// <returns>Mesh</returns>
    public Mesh? GetMesh()
    {
        return _mesh;
    }

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // A mesh that is not yet initialized is initialized here, and its box replaces the local
        // box because it may only be valid after initialization.
        if (_mesh != null && !_mesh.IsInitialized)
        {
            _mesh.InitializeSceneResources(scene);
            localBoundingBox = _mesh.BoundingBox;
        }

        for (int i = 0; i < materialEntries.Count; i++)
        {
            var material = materialEntries[i].Material;

            if (material != null && !material.IsInitialized)
                material.InitializeSceneResources(scene);
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void OnUpdate()
    {
        // Flags are read once so every check below sees the same state.
        var dirtyFlags = DirtyFlags;

        var sceneDirtyFlags = Scene?.DirtyFlags ?? SceneDirtyFlags.None;

        
        // MeshDisposed is scene-wide, so this node checks whether its own mesh is the one that was
        // disposed before disconnecting it without disposing it again.
        if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MeshDisposed))
        {
            if (_mesh != null)
            {
                if (_mesh.IsDisposed)
                {
                    DisposeDiagnostics.ReportMeshDisposal(this, _mesh, true, _className);
                    DisconnectMesh(false, true);
                }
            }
        }

        // A mesh change replaces the local box with the mesh box, even when
        // CalculateActualBoundingBox is on.
        if ((dirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
        {
            if (_mesh != null)
                localBoundingBox = _mesh.BoundingBox;
        }

       
        // Each disposed material is removed from its slot, and the rendering items that used it
        // lose their material data. When the slot is the last one it is removed, which also ends
        // this loop.
        if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MaterialDisposed))
        {
            for (int i = 0; i < materialEntries.Count; i++)
            {
                var material = materialEntries[i].Material;

                if (material != null)
                {
                    if (material.IsDisposed)
                    {
                        DisposeDiagnostics.ReportMaterialDisposal(this, material, false, true, _className);
                        DisconnectMaterial(i, true, false, false, true);
                    }
                }
            }
        }

        // Materials are initialized or updated before base.OnUpdate runs.
        if ((dirtyFlags & SceneNodeDirtyFlags.MaterialChanged) != 0)
            UpdateMaterial();

        base.OnUpdate();
    }

    /// <summary>
    /// Rendering items are pooled per sub-mesh, not owned by the base node, so the visibility
    /// change is copied to each of them.
    /// </summary>
    protected override void OnIsVisibleChanged(bool newIsVisible)
    {
        // Also update Visibility of all RenderingItems
        foreach (var subMesh in _subMeshes)
        {
            if (subMesh.FrontRenderingItem != null)
                subMesh.FrontRenderingItem.IsVisible = newIsVisible;

            if (subMesh.BackRenderingItem != null)
                subMesh.BackRenderingItem.IsVisible = newIsVisible;
        }

        base.OnIsVisibleChanged(newIsVisible);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void OnWorldMatrixChanged()
    {
        // This runs first so MatrixIndex and DescriptorSets are current before they are copied
        // into every rendering item.
        Scene?.UpdateSceneNodeWorldMatrixData(this);

        foreach (var subMesh in _subMeshes)
        {
            if (subMesh.FrontRenderingItem != null)
            {
                subMesh.FrontRenderingItem.MatrixIndex = MatrixIndex;
                subMesh.FrontRenderingItem.MatricesDescriptorSets = DescriptorSets;
            }

            if (subMesh.BackRenderingItem != null)
            {
                subMesh.BackRenderingItem.MatrixIndex = MatrixIndex;
                subMesh.BackRenderingItem.MatricesDescriptorSets = DescriptorSets;
            }
        }

        base.OnWorldMatrixChanged();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMaterial()
    {
        // Null slots are skipped; a material that is not initialized is initialized only when the
        // node belongs to a scene, and otherwise it waits for a later update.
        for (int i = 0; i < materialEntries.Count; i++)
        {
            var material = materialEntries[i].Material;

            if (material == null)
                continue;

            if (!material.IsInitialized)
            {
                if (Scene != null)
                    material.InitializeSceneResources(Scene);
            }
            else
            {
                material.Update();
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
        if (Scene == null)
            return;

        
        // Scene-wide material or effect changes, or a changed sample count, make every item
        // reapply its effect even when its own material version is unchanged.
        bool requireRenderingItemEffectsUpdate = (renderingContext.SceneDirtyFlags & (SceneDirtyFlags.MaterialChanged | SceneDirtyFlags.EffectsChanged)) != 0 ||
                                                 renderingContext.SceneViewDirtyFlags.HasFlag(SceneViewDirtyFlags.EffectSampleCountChanged);
        
        bool updateVertexPropertiesAndBuffer;
        if (_mesh != null)
        {
            var meshVersion = _mesh.Version;

            // Comparing versions lets an unchanged mesh skip rewriting buffer data on every item
            // in every frame.
            updateVertexPropertiesAndBuffer = meshVersion != _lastProcessedMeshVersion;
            _lastProcessedMeshVersion = meshVersion;
        }
        else
        {
            updateVertexPropertiesAndBuffer = false;
        }


        int materialsCount = materialEntries.Count;

        // The layer list is cleared and refilled, so its positions always match materialEntries
        // for this call.
        _materialRenderingLayers.Clear();

        for (int i = 0; i < materialsCount; i++)
        {
            RenderingLayer? renderingLayerRenderingItems;
            var material = materialEntries[i].Material;

            if (material != null)
                renderingLayerRenderingItems = GetRenderingLayer(material, _mesh);
            else
                renderingLayerRenderingItems = null;

            _materialRenderingLayers.Add(renderingLayerRenderingItems);
        }

        for (int i = 0; i < _subMeshes.Count; i++)
        {
            var subMesh = _subMeshes[i];

            // j == 0 handles the back side and j == 1 the front side; a side whose index is
            // negative returns any item it still holds to the pool and is skipped.
            for (int j = 0; j < 2; j++)
            {
                int materialIndex;

                if (j == 0)
                {
                    materialIndex = subMesh.BackMaterialIndex;
                    if (materialIndex < 0)
                    {
                        if (subMesh.BackRenderingItem != null)
                        {
                            subMesh.BackRenderingItem.ReturnObject();
                            subMesh.BackRenderingItem = null;
                        }
                        continue;
                    }
                }
                else
                {
                    materialIndex = subMesh.MaterialIndex;

                    if (materialIndex < 0)
                    {
                        if (subMesh.FrontRenderingItem != null)
                        {
                            subMesh.FrontRenderingItem.ReturnObject();
                            subMesh.FrontRenderingItem = null;
                        }
                        continue;
                    }
                }

                // Indices past the list end or pointing at a null slot are logged and skipped,
                // which leaves any existing item for that side in place.
                if (!FixMaterialIndex(materialIndex, j != 0))
                    continue;

                var materialValueTuple = materialEntries[materialIndex];
                var material = materialValueTuple.Material!;


                bool updateAllRenderingItemsEffects;
                
                // A material edited since the last collection has a newer Version than
                // FoundUpdateVersion, for example 5 against a stored 4, which triggers the effect
                // update.
                if (materialValueTuple.FoundUpdateVersion != material.Version || _isDirty_materials) // when material changes => FoundUpdateVersion value is set to -1
                    updateAllRenderingItemsEffects = true;
                else
                    updateAllRenderingItemsEffects = false;

                RenderingItem renderingItem;
                if (j == 1 && subMesh.FrontRenderingItem != null)
                {
                    renderingItem = subMesh.FrontRenderingItem; // renderingItem is already created so it does not need to be created
                }
                else if (j == 0 && subMesh.BackRenderingItem != null)
                {
                    renderingItem = subMesh.BackRenderingItem; // renderingItem is already created so it does not need to be created
                }
                else
                {
                    // A new item always gets mesh data and effects applied, and it takes the
                    // node's current bounds, visibility and matrix data.
                    renderingItem = RenderingItem.CreateFromPool(this, null);
                    updateAllRenderingItemsEffects = true;

                    renderingItem.WorldBoundingBox = this.WorldBoundingBox;
                    renderingItem.IsVisible = this.IsVisible;

                    if (DescriptorSets == null)
                    {
                        // When DescriptorSets are null it means that the descriptors were not initialized yet - this can happen when the CollectRenderingItems
                        // is called before any Update method. In such case we use UpdateSceneNodeWorldMatrixData - this will force the World matrix to be applied
                        // without the need to call the Update method.
                        Scene.UpdateSceneNodeWorldMatrixData(this);

                        if (DescriptorSets == null)
                            Log.Warn?.Write(_className, Id, "Cannot set MatricesDescriptorSets for " + ToString());
                    }

                    renderingItem.MatricesDescriptorSets = DescriptorSets;
                    renderingItem.MatrixIndex = MatrixIndex;

                    UpdateRenderingItemMesh(renderingItem, subMesh);

                    if (j == 0)
                    {
                        // Back-side items are marked with IsBackFaceMaterial.
                        renderingItem.Flags |= RenderingItemFlags.IsBackFaceMaterial;
                        subMesh.BackRenderingItem = renderingItem;
                    }
                    else
                    {
                        subMesh.FrontRenderingItem = renderingItem;
                    }
                }

                if (updateVertexPropertiesAndBuffer)
                    UpdateRenderingItemMesh(renderingItem, subMesh);

                if (updateAllRenderingItemsEffects || requireRenderingItemEffectsUpdate)
                    UpdateRenderingItemEffects(renderingItem, material, renderingContext);

                // A null layer means the material has no layer for this mesh, and then the item is
                // kept but not added anywhere this frame.
                _materialRenderingLayers[materialIndex]?.Add(renderingItem, material.Effect);
            }
        }

        // Storing each material's version here means unchanged materials skip their effect update
        // on the next call.
        for (int i = 0; i < materialEntries.Count; i++)
        {
            var material = materialEntries[i].Material;

            if (material != null)
                materialEntries[i] = (material, material.Version);
        }

        _isDirty_materials = false;
    }

    /// <summary>
    /// Checks if the material index is in bounds and points to a material that is not null.<br />
    /// In case of an invalid index or a null material, a warning is written and false is returned.
    /// </summary>
    /// <param name="materialIndex"></param>
    /// <param name="materialIndexIsForMaterial">Determines if the material index is for material or backMaterial</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private bool FixMaterialIndex(int materialIndex, bool materialIndexIsForMaterial)
    {
        if (materialIndex >= materialEntries.Count)
        {
            Log.Warn?.Write(_className, Id, "SubMesh has " + (materialIndexIsForMaterial ? "MaterialIndex" : "BackMaterialIndex") + " (" + materialIndex + ") that is bigger than last material index (" + (materialEntries.Count - 1) + ")");
            return false;
        }
        
        if (materialEntries[materialIndex].Material == null)
        {
            Log.Warn?.Write(_className, Id, "SubMesh has " + (materialIndexIsForMaterial ? "MaterialIndex" : "BackMaterialIndex") + " (" + materialIndex + ") that set to null");
            return false;
        }
        
        return true;
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateRenderingItemEffects(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        // MaterialIndex here is the material's own rendering index, not its position in
        // materialEntries.
        renderingItem.MaterialIndex = material.MaterialIndex;

        // The flag is cleared so that the effect applied below can set it again when it needs to.
        renderingItem.Flags &= ~RenderingItemFlags.UseDefaultMaterialDescriptorSets; // Reset UseDefaultMaterialDescriptorSets - in case it was used before the material was changed
        // A material without its own effect uses the standard effect; if none is available the
        // item keeps its new MaterialIndex but no effect is applied.
        var effect = material.Effect ?? renderingContext.EffectsManager.GetStandardEffect();
        
        if (effect == null)
            return;

        effect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);
    }

    /// <summary>
    /// Returns the list position of the material, reusing a null hole or appending when the
    /// material is new. Returns -1 for null.
    /// </summary>
    public int GetMaterialIndex(Material? material = null)
    {
        int materialIndex = -1;

        if (material != null)
        {
            // Find the material
            for (int i = 0; i < materialEntries.Count; i++)
            {
                if (material == materialEntries[i].Material)
                {
                    materialIndex = i;

                    break;
                }
            }

            if (materialIndex == -1)
            {
                // Material is not yet added

                if (_materialNotSetIsAdded) // materialNotSetIsAdded is set when on RemoveSubMesh is called
                {
                    // search again in a cycle for the first null material
                    for (int i = 0; i < materialEntries.Count; i++)
                    {
                        if (materialEntries[i].Material == null)
                        {
                            // Reusing the first null hole keeps the list from growing after
                            // materials were removed from the middle.
                            materialEntries[i] = (material, -1); // set FoundUpdateVersion to -1 to make sure the effect is applied
                            materialIndex = i;

                            break;
                        }
                    }
                }

                if (materialIndex == -1)
                {
                    // No hole was found, so the flag is cleared to skip the search next time.
                    _materialNotSetIsAdded = false;
                    materialIndex = materialEntries.Count;
                    materialEntries.Add((material, -1));
                }


                // Only the first new material since the last collection sends the notification;
                // later ones only rely on the flag already being set.
                if (!_isDirty_materials)
                {
                    _isDirty_materials = true;

                    NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
                }
            }
        }

        return materialIndex;
    }

    /// <summary>
    /// Counts uses of each material by both sides of every sub-mesh, then walks the list from the
    /// end. Unused trailing entries are removed, while unused entries before a used or null one are
    /// nulled so the later indices stay valid. Example: [A,B,C,D] used [1,0,1,0] becomes
    /// [A,null,C].
    /// </summary>
    private void RemoveUnusedMaterials()
    {
        // try to remove unused materials
        int materialsCount = materialEntries.Count;
        _materialsUsageCounters ??= new List<int>(materialsCount);
        _materialsUsageCounters.Clear();

        for (int i = 0; i < materialsCount; i++)
        {
            _materialsUsageCounters.Add(0);
        }

        foreach (var subMesh in _subMeshes)
        {
            // Out-of-range indices are ignored, so they keep no material alive.
            if (subMesh.MaterialIndex >= 0 && subMesh.MaterialIndex < materialsCount)
                _materialsUsageCounters[subMesh.MaterialIndex]++;

            if (subMesh.BackMaterialIndex >= 0 && subMesh.BackMaterialIndex < materialsCount)
                _materialsUsageCounters[subMesh.BackMaterialIndex]++;
        }


        _materialNotSetIsAdded = false;

        bool removeIndex = true;

        for (int i = materialEntries.Count - 1; i >= 0; i--)
        {
            if (_materialsUsageCounters[i] == 0 && materialEntries[i].Material != null)
            {
                if (removeIndex)
                {
                    materialEntries.RemoveAt(i);
                }
                else
                {
                    materialEntries[i] = (null, -1); // set FoundUpdateVersion to -1 to make sure the effect is applied
                    _materialNotSetIsAdded = true;
                }
            }
            else
            {
                // The first used or null entry seen from the end stops trimming; everything before
                // it can only be nulled.
                removeIndex = false;
            }
        }
    }

    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        // An empty node reports the origin rather than the center of an undefined box.
        if (_mesh == null || _subMeshes.Count == 0)
            return Vector3.Zero;

        var boundingBox = GetActualBoundingBox();

        var center = boundingBox.GetCenterPosition();

        // The center is moved by the node's Transform only when one is set and it is not the
        // identity.
        if (applyTransformation && Transform is { IsIdentity: false })
            center = Vector3.Transform(center, Transform.Value);

        return center;
    }

    /// <summary>
    /// The mesh returns triangle hits in order, and a hit on a triangle that no sub-mesh draws is
    /// skipped by asking the mesh for the next hit, so the first hit on a drawn sub-mesh is
    /// returned.
    /// </summary>
    public RayHitTestResult? GetClosestHitResult(ref Ray localRay, HitTestContext hitTestContext)
    {
        if (!IsVisible || !IsHitTestVisible)
            return null;

        // Hit testing depends on the mesh implementing IRayHitTestedObject; any other mesh, or no
        // mesh, gives no hit.
        var triangleHittedModel = _mesh as IRayHitTestedObject;

        if (triangleHittedModel == null)
            return null;

        var hitResult = triangleHittedModel.GetClosestHitResult(ref localRay, hitTestContext);

        if (hitResult == null)
            return null;

        var subMeshHitTestResult = GetSubMeshHitTestResult(hitResult);

        if (subMeshHitTestResult != null)
            return subMeshHitTestResult; // first hit

        // we missed, let's try to find another hit
        do
        {
            hitResult = triangleHittedModel.GetNextHitResult(ref localRay, hitTestContext, hitResult!);
            if (hitResult == null)
                return null;

            subMeshHitTestResult = GetSubMeshHitTestResult(hitResult);

            // If not found continue until next hit is found
        } while (subMeshHitTestResult == null);

        return subMeshHitTestResult;
    }

    /// <summary>
    /// Continues from a previous hit, with the same skipping of triangles that are outside every
    /// sub-mesh.
    /// </summary>
    public RayHitTestResult? GetNextHitResult(ref Telrabex.SharpEngine.Common.Ray localRay, HitTestContext hitTestContext, RayHitTestResult previousHitResult)
    {
        if (!IsVisible || !IsHitTestVisible)
            return null;

        var triangleHittedModel = _mesh as Telrabex.SharpEngine.Common.IRayHitTestedObject;

        if (triangleHittedModel == null)
            return null;

        var hitResult = previousHitResult;


        SubMeshHitTestResult? subMeshHitTestResult;

        // we missed, let's try to find another hit
        do
        {
            hitResult = triangleHittedModel.GetNextHitResult(ref localRay, hitTestContext, hitResult!);
            if (hitResult == null)
                return null;

            subMeshHitTestResult = GetSubMeshHitTestResult(hitResult);
            
        } while (subMeshHitTestResult == null);

        return subMeshHitTestResult;
    }


    private SubMeshHitTestResult? GetSubMeshHitTestResult(RayHitTestResult? hitResult)
    {
        if (hitResult == null)
            return null;

        SubMeshHitTestResult? resultHit = null;

        // Example: triangle 25 starts at index 75, which falls in a sub-mesh starting at 60 with
        // 30 indices, since 60 <= 75 < 90.
        int triangleIndex = hitResult.TriangleIndex * 3; // convert triangle index to the position in the index buffer

        int subMeshesCount = _subMeshes.Count;
        for (int i = 0; i < subMeshesCount; i++)
        {
            var subMesh = _subMeshes[i];
            int endIndex = subMesh.StartIndexLocation + subMesh.IndexCount;

            // The first sub-mesh in list order whose range holds the triangle wins, even if ranges
            // overlap.
            if (subMesh.StartIndexLocation <= triangleIndex && triangleIndex < endIndex) // found SubMesh
            {
                resultHit = new SubMeshHitTestResult(hitResult, i)
                {
                    HitSceneNode = this
                };
                break;
            }
        }

        return resultHit;
    }

    protected override void UpdateLocalBoundingBox()
    {
        // The computed box is passed through the node's Transform when one is set, and the
        // notification is sent only when the result differs.
        var newLocalBoundingBox = GetActualBoundingBox();

        if (!newLocalBoundingBox.IsUndefined)
        {
            if (Transform is { IsIdentity: false })
                newLocalBoundingBox.Transform(Transform.Value);
        }

        if (newLocalBoundingBox != localBoundingBox)
        {
            localBoundingBox = newLocalBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
        
        base.UpdateLocalBoundingBox();
    }
    
    /// <summary>
    /// With actual bounding boxes on, this is the union of defined sub-mesh boxes, and sub-meshes
    /// with automatic boxes are recomputed first. Undefined boxes are left out, and with no
    /// sub-meshes the result is undefined.
    /// </summary>
    private BoundingBox GetActualBoundingBox()
    {
        BoundingBox newLocalBoundingBox;

        if (CalculateActualBoundingBox)
        {
            int subMeshCount = _subMeshes.Count;

            if (subMeshCount > 0)
            {
                newLocalBoundingBox = BoundingBox.Undefined;

                for (int i = 0; i < subMeshCount; i++)
                {
                    var subMesh = _subMeshes[i];

                    if (subMesh.IsBoundingBoxAuto)
                        subMesh.UpdateBoundingBox();

                    var subMeshBoundingBox = subMesh.BoundingBox;

                    if (subMeshBoundingBox != BoundingBox.Undefined)
                        newLocalBoundingBox.Add(subMeshBoundingBox);
                }
            }
            else
            {
                newLocalBoundingBox = BoundingBox.Undefined;
            }
        }
        else
        {
            if (_mesh != null)
                newLocalBoundingBox = _mesh.BoundingBox;
            else
                newLocalBoundingBox = BoundingBox.Undefined;
        }

        return newLocalBoundingBox;
    }

    /// <summary>
    /// Called from outside the node when a sub-mesh's index range changes, so the node refreshes
    /// that data.
    /// </summary>
    internal void NotifyMeshIndexBufferChanged()
    {
        NotifyChange(SceneNodeDirtyFlags.MeshIndexBufferDataChanged);
    }

    /// <summary>
    /// Handles a sub-mesh changing one of its material indices. Moving to or from a negative index,
    /// or between transparent and opaque materials, requests a full material refresh. Otherwise the
    /// existing rendering item gets the new material's rendering index in place, and an invalid new
    /// index only sends MeshIndexBufferDataChanged.
    /// </summary>
    internal void UpdateSubMeshMaterialIndex(SubMesh subMesh, int oldMaterialIndex, int newMaterialIndex, bool isMaterialIndex)
    {
        bool updateMaterial;

        // A side going to or from "no material" needs an item returned or created, which only
        // CollectRenderingItems does.
        bool indexChanged = oldMaterialIndex < 0 || newMaterialIndex < 0;

        if (indexChanged)
        {
            updateMaterial = true;
        }
        else if (!FixMaterialIndex(newMaterialIndex, isMaterialIndex))
        {
            updateMaterial = false;
        }
        else
        {
            bool newMaterialHasTransparency;
            var newMaterial = materialEntries[newMaterialIndex].Material;

            if (newMaterial is ITransparentMaterial { HasTransparency: true })
                newMaterialHasTransparency = true;
            else
                newMaterialHasTransparency = false;

            // An old index outside the list counts as having the same transparency as the new
            // material, so it does not force a refresh by itself.
            var oldMaterialKind = newMaterialHasTransparency; // if materialEntries[oldMaterialIndex] cannot be found then use newMaterialKind
            if (oldMaterialIndex >= 0 && oldMaterialIndex < materialEntries.Count)
                oldMaterialKind = materialEntries[oldMaterialIndex].Material is ITransparentMaterial { HasTransparency: true };

            if (oldMaterialKind != newMaterialHasTransparency)
            {
                updateMaterial = true;
            }
            else
            {
                // The item is patched directly because effect, layer and transparency kind stay
                // the same, and only the material's rendering index changes.
                int newRenderingMaterialIndex = newMaterial?.MaterialIndex ?? 0;

                if (isMaterialIndex)
                {
                    if (subMesh.FrontRenderingItem != null)
                    {
                        subMesh.FrontRenderingItem.MaterialIndex = newRenderingMaterialIndex;
                        subMesh.FrontRenderingItem.Flags &= ~RenderingItemFlags.UseDefaultMaterialDescriptorSets;
                    }
                }
                else if (subMesh.BackRenderingItem != null)
                {
                    subMesh.BackRenderingItem.MaterialIndex = newRenderingMaterialIndex;
                    subMesh.BackRenderingItem.Flags &= ~RenderingItemFlags.UseDefaultMaterialDescriptorSets;
                }

                updateMaterial = false;
            }
        }

        if (updateMaterial)
        {
            if (!_isDirty_materials)
            {
                _isDirty_materials = true;
                NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
            }
        }
        else
        {
            NotifyChange(SceneNodeDirtyFlags.MeshIndexBufferDataChanged);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected void UpdateRenderingItemMesh(RenderingItem renderingItem, SubMesh? subMesh)
    {
        if (_mesh != null && subMesh != null)
        {

            renderingItem.VertexBuffer = _mesh.VertexBuffer?.Buffer ?? Buffer.Null;
            renderingItem.IndexBuffer = _mesh.IndexBuffer?.Buffer ?? Buffer.Null;

            renderingItem.IndexBufferType = _mesh.IndexBufferType;

            renderingItem.InstanceCount = 1;
            renderingItem.VertexCount = _mesh.VertexCount;
            renderingItem.FirstIndex = (uint)Math.Max(subMesh.StartIndexLocation, 0);
            renderingItem.IndexCount = (uint)Math.Min(subMesh.IndexCount, _meshIndexCount - renderingItem.FirstIndex);

            renderingItem.VertexBufferDescription = _mesh.VertexBufferDescription;
            renderingItem.PrimitiveTopology = _mesh.PrimitiveTopology;

            // A mesh that is now present clears the flag set by DisconnectMesh.
            renderingItem.Flags &= ~RenderingItemFlags.NoVertexBuffer; // Reset NoVertexBuffer flag - in case it was used before
        }
        else
        {
            renderingItem.VertexBuffer = Buffer.Null;
            renderingItem.IndexBuffer = Buffer.Null;

            renderingItem.VertexBufferDescription = null;
            renderingItem.VertexCount = 0;
            renderingItem.IndexCount = 0;
            renderingItem.InstanceCount = 0;
        }
    }

    /// <summary>
    /// Returns every pooled item to the pool and clears the references, so the next collection
    /// creates new ones.
    /// </summary>
    public override void DisposeRenderingItems()
    {
        // Dispose all cached rendering items

        foreach (var subMesh in _subMeshes)
        {
            if (subMesh.FrontRenderingItem != null)
            {
                subMesh.FrontRenderingItem.ReturnObject();
                subMesh.FrontRenderingItem = null;
            }

            if (subMesh.BackRenderingItem != null)
            {
                subMesh.BackRenderingItem.ReturnObject();
                subMesh.BackRenderingItem = null;
            }
        }
    }

    /// <summary>
    /// Detaches the mesh and empties every existing rendering item. The mesh is disposed only when
    /// asked and when it is not already disposed, disposing or cached by the scene.
    /// </summary>
    protected void DisconnectMesh(bool disposeMesh, bool setNoVertexBufferFlag)
    {
        var mesh = _mesh;
        if (mesh != null)
        {
            if (disposeMesh && !mesh.IsDisposed && !mesh.IsDisposing && !mesh.IsSceneCached)
            {
                mesh.Dispose();
            }

            _mesh = null;
            _meshIndexCount = 0;

            foreach (var subMesh in _subMeshes)
            {
                if (subMesh.FrontRenderingItem != null)
                {
                    UpdateRenderingItemMesh(subMesh.FrontRenderingItem, null);

                    if (setNoVertexBufferFlag)
                        subMesh.FrontRenderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
                }

                if (subMesh.BackRenderingItem != null)
                {
                    UpdateRenderingItemMesh(subMesh.BackRenderingItem, null);

                    if (setNoVertexBufferFlag)
                        subMesh.BackRenderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
                }
            }

            // Clears the base flag so a later Dispose does not try to dispose the disconnected
            // mesh.
            this.disposeMesh = false;
            NotifyChange(SceneNodeDirtyFlags.MeshChanged);
        }
    }

    /// <summary>
    /// Disconnects the material at a list position and frees that slot. The last slot is removed,
    /// and any other slot is nulled and marked for reuse so that later indices keep their meaning.
    /// </summary>
    protected void DisconnectMaterial(int materialIndex, bool updateRenderingItems, bool disposeMaterial, bool disposeTexture, bool setNoMaterialDescriptorSetsFlag)
    {
        if (materialIndex < 0 || materialIndex >= materialEntries.Count)
            return;

        var material = materialEntries[materialIndex].Material;
        if (material == null)
            return;

        DisconnectMaterial(material, updateRenderingItems, disposeMaterial, disposeTexture, setNoMaterialDescriptorSetsFlag);

        if (materialIndex == materialEntries.Count - 1)
        {
            materialEntries.RemoveAt(materialIndex);
        }
        else
        {
            materialEntries[materialIndex] = (null, -1);
            _materialNotSetIsAdded = true;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void DisconnectMaterialRenderingItem(RenderingItem renderingItem, bool setNoMaterialDescriptorSetsFlag)
    {
        // Clearing technique, descriptor sets and sort value leaves the item without any reference
        // to the disconnected material.
        renderingItem.EffectTechnique = null;
        renderingItem.MaterialDescriptorSets = null;
        renderingItem.MaterialIndex = 0;
        renderingItem.StateSortValue = 0;

        if (setNoMaterialDescriptorSetsFlag)
            renderingItem.Flags |= RenderingItemFlags.NoMaterialDescriptorSets;
    }

    private void DisconnectMaterial(Material material, bool updateRenderingItems, bool disposeMaterial, bool disposeTexture, bool setNoMaterialDescriptorSetsFlag)
    {
        if (updateRenderingItems)
        {
            // Items are matched by the material's rendering index, the value
            // UpdateRenderingItemEffects writes, not by list position.
            int materialIndex = material.MaterialIndex;

            // loop through all RenderingItems and update Material-related data

            foreach (var subMesh in _subMeshes)
            {
                var renderingItem = subMesh.FrontRenderingItem;

                if (renderingItem != null && renderingItem.MaterialIndex == materialIndex)
                    DisconnectMaterialRenderingItem(renderingItem, setNoMaterialDescriptorSetsFlag);

                renderingItem = subMesh.BackRenderingItem;
                if (renderingItem != null && renderingItem.MaterialIndex == materialIndex)
                    DisconnectMaterialRenderingItem(renderingItem, setNoMaterialDescriptorSetsFlag);
            }
        }

        if (disposeMaterial && !material.IsDisposed && !material.IsDisposing)
        {
            // Only the diffuse texture is handled. A StandardMaterial has it cleared before
            // disposal, and textures cached by the GPU device or the scene are left alone.
            if (disposeTexture)
            {
                GpuImage? texture;

                if (material is StandardMaterial standardMaterial)
                {
                    texture = standardMaterial.DiffuseTexture;
                    standardMaterial.DiffuseTexture = null;
                }
                else if (material is IDiffuseTextureMaterial diffuseTextureMaterial)
                {
                    texture = diffuseTextureMaterial.DiffuseTexture;
                }
                else
                {
                    texture = null;
                }

                if (texture != null && !texture.IsGpuDeviceCached && !texture.IsSceneCached)
                    texture.Dispose();
            }

            material.Dispose();
        }

        // The notification is sent even when nothing was disposed, so the node always re-evaluates
        // its materials.
        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Items are returned only while the node is in a scene; materials are dropped from
                // the list without being disposed, and the mesh is disposed according to the base
                // disposeMesh flag.
                if (Scene != null)
                    DisposeRenderingItems();

                materialEntries.Clear();
                DisconnectMesh(disposeMesh, false);
            }
            catch
            {
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// DisposeWithMaterials disposes all potentional materails before disposing the SceneNode itself.
    /// </summary>
    public void DisposeWithMaterials(bool disposeTexture = true)
    {
        for (int i = 0; i < materialEntries.Count; i++)
        {
            var material = materialEntries[i].Material;

            if (material != null)
                DisconnectMaterial(material, false, true, disposeTexture, false);
        }

        Dispose();
    }

    /// <summary>
    /// Type name passed to logging and disposal diagnostics as the source of the messages.
    /// </summary>
    private static readonly string _className = typeof(MultiMaterialModelNode).FullName!;
}
