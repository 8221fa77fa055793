/*
 * Moves scene data into GPU buffers and later releases the GPU resources. Each scene node gets a
 * two-entry slot in the matrix pool holding its world matrix and then its normal matrix; identity
 * nodes share the default slot at block 0, offset 0. UpdateSceneAndLightsData packs enabled lights
 * into a LightData array as directional, point, then spot ranges, and marks per-frame buffers
 * dirty. UpdateGpuBuffers waits on the current in-flight frame's fences, then copies only that
 * frame's dirty light and matrix data. CleanupInternal and Dispose(bool) release nodes, caches,
 * buffers and descriptor objects in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

using Device = Telrabex.Vulkan.Device;

namespace Telrabex.SharpEngine
{
    public partial class Scene : ComponentBase, ICacheProvider, IDisposable
    {
        /// <summary>
        /// Type name passed to every log write of this class.
        /// </summary>
        private static readonly string FullTypeName = typeof(Scene).FullName;

        /// <summary>
        /// Writes the node's world matrix and its normal matrix into two consecutive entries of its
        /// slot, assigning a slot first when needed. MatrixBlockIndex -1 marks an unregistered
        /// node, and block 0 offset 0 is the shared identity slot, which this method never writes.
        /// A node leaving identity gets a fresh slot. A node returning to identity keeps its own
        /// slot and gets identity written into it.
        /// </summary>
        public void UpdateSceneNodeWorldMatrixData(SceneNode sceneNode)
        {
            ValidateGpuDevice();

            var memoryBlockIndex = sceneNode.MatrixBlockIndex;
            var memoryBlockDataOffset = sceneNode.MatrixIndex;

            GpuDynamicMemoryBlock<Matrix4x4> allWorldMatricesBlock;

            var isWorldMatrixIdentity = sceneNode.IsWorldMatrixIdentity;
            if (memoryBlockIndex == -1)
            {
                if (isWorldMatrixIdentity)
                {
                    // when adding/registering new scene node and the world matrix is identity -> store the default identity matrix in index 0
                    // this way we can avoid resizing the matricesBlock
                    // NOTE: when changing the world matrix from Identify to some other value, we do need to get a new memory spot stored in matricesBlock
                    // this is handled in the next else
                    sceneNode.MatrixIndex = 0;
                    sceneNode.MatrixBlockIndex = 0;

                    memoryBlockIndex = 0;
                    memoryBlockDataOffset = 0;

                    allWorldMatricesBlock = matrixBlockPool.GetMemoryBlock(0, 0);
                }
                else
                {
                    // new node - add new spot in matricesBlock and store the world matrix
                    (memoryBlockIndex, memoryBlockDataOffset) = matrixBlockPool.GetNextFreeIndex();

                    allWorldMatricesBlock = matrixBlockPool.GetMemoryBlock(memoryBlockIndex, memoryBlockDataOffset);

                    // store WorldMatrix
                    allWorldMatricesBlock.MemoryBlock.Data[memoryBlockDataOffset] = sceneNode.WorldMatrix;
                    allWorldMatricesBlock.MarkDataChanged();

                    sceneNode.MatrixBlockIndex = memoryBlockIndex;
                    sceneNode.MatrixIndex      = memoryBlockDataOffset;
                }

                // A node binds the descriptor sets of the block that holds its slot, so both
                // branches above end by setting them.
                sceneNode.DescriptorSets = allWorldMatricesBlock.DescriptorSets;
            }
            else
            {
                // update data in existing slot in matricesBlock
                allWorldMatricesBlock = matrixBlockPool.GetMemoryBlock(memoryBlockIndex, memoryBlockDataOffset);

                if (memoryBlockDataOffset == 0 && memoryBlockIndex == 0 && !isWorldMatrixIdentity)
                {
                    // when changing from Identity to some other matrix, we cannot use the "default" identity matrix and we need to get a new memory spot from allWorldMatricesBlock
                    (memoryBlockIndex, memoryBlockDataOffset) = matrixBlockPool.GetNextFreeIndex();

                    allWorldMatricesBlock = matrixBlockPool.GetMemoryBlock(memoryBlockIndex, memoryBlockDataOffset);

                    sceneNode.MatrixIndex = memoryBlockDataOffset;

                    // Descriptor sets change only when the new slot lies in a different block,
                    // since each block binds its own buffers.
                    if (sceneNode.MatrixBlockIndex != memoryBlockIndex)
                    {
                        sceneNode.MatrixBlockIndex = memoryBlockIndex;
                        sceneNode.DescriptorSets = allWorldMatricesBlock.DescriptorSets;
                    }

                    // Rebuild all RenderObjects to update all drawIndex values in RenderObjects in RenderingLayers
                    NotifyChange(SceneDirtyFlags.SceneNodesMatrixIndexChanged);
                }
            }

            // Nodes on the shared identity slot stop here, so the entries that all identity nodes
            // read are never overwritten.
            if (memoryBlockDataOffset == 0 && memoryBlockIndex == 0)
                return;

            // Store world matrix
            // NOTE: we need to get the worldMatrix after checking / assigning new memoryBlock.
            // This is because if changing from Identity matrix to some other matrix, we first need assign a different memoryBlock
            var worldMatrix = sceneNode.WorldMatrix;

            // Example for the check below: translation (5, 0, 0) with uniform scale 2 leaves every
            // tested off-diagonal value zero and has M11 = M22 = M33. The world matrix itself is
            // then stored as the normal matrix. Any rotation puts a value into M12 or a similar
            // cell and takes the invert-and-transpose path. M44 and the translation row are not
            // tested.
            allWorldMatricesBlock.MemoryBlock.Data[memoryBlockDataOffset] = worldMatrix;


            // Normal matrix calculation can be quite CPU intensive when a lot of world matrices are calculated each frame.
            // Because most matrices are rather simple matrix (they do not contain rotation, skewing or perspective transformation),
            // we can first do a quick check and find out if there are any non-zero values on the places where the above described matrices have these not-zero values.
            // If no these values are non-zero we can assume that the normalMatrix is the same as matrix so we can avoid invert and transpose operations.

            if (worldMatrix.M12 != 0 || worldMatrix.M13 != 0 || worldMatrix.M14 != 0 ||
                worldMatrix.M21 != 0 || worldMatrix.M23 != 0 || worldMatrix.M24 != 0 ||
                worldMatrix.M31 != 0 || worldMatrix.M32 != 0 || worldMatrix.M34 != 0 ||
                worldMatrix.M11 != worldMatrix.M22 || worldMatrix.M22 != worldMatrix.M33
               )
            {
                // Matrix has some other values and we need to calculate inverse matrix and then calculate transposed inverse matrix
                Matrix4x4 tmpMatrix;
                // A singular matrix, such as one with a zero scale, cannot be inverted, so the
                // world matrix itself is stored as the normal matrix.
                if (!Matrix4x4.Invert(sceneNode.WorldMatrix, out tmpMatrix))
                    tmpMatrix = worldMatrix;
                else
                    tmpMatrix = Matrix4x4.Transpose(tmpMatrix);

                allWorldMatricesBlock.MemoryBlock.Data[memoryBlockDataOffset + 1] = tmpMatrix;
            }
            else
            {
                // In most cases the normalMatrix (inverse-transposed) is equal to worldMatrix and in such cases we do not need to make two Matrix4x4 calculations
                allWorldMatricesBlock.MemoryBlock.Data[memoryBlockDataOffset + 1] = worldMatrix;
            }

            allWorldMatricesBlock.MarkDataChanged(); // signal that all data is marked as changed (so it will be copied to GPU memory)
        }

        /// <summary>
        /// Moves to the next in-flight frame and wraps at InFlightFramesCount: with 3 frames the
        /// index runs 0, 1, 2, 0. It refuses to move while a frame command buffer is recording, so
        /// Begin and End always use the same buffer.
        /// </summary>
        internal void AdvanceInFlightFrameIndex()
        {
            if (IsRecordingCurrentFrameCommandBuffer)
                throw new InvalidOperationException("Cannot switch to next inFlightFrameIndex while the Scene is recording current frame commandBuffer");

            CurrentInFlightFrameIndex = (CurrentInFlightFrameIndex + 1) % InFlightFramesCount;
        }

        /// <summary>
        /// Sets the index as given, without wrapping or a range check. Arrays indexed by
        /// CurrentInFlightFrameIndex need 0 &lt;= index &lt; InFlightFramesCount.
        /// </summary>
        internal void SetInFlightFrameIndex(int index)
        {
            CurrentInFlightFrameIndex = index;
        }


        /// <summary>
        /// Prepares and copies all data to GPU buffers
        /// <para>
        /// This method is called every before each frame is rendering. 
        /// You can also call this method before rendering, to make sure all data is prepared before rendering.
        /// </para>
        /// </summary>
        /// <param name="renderingContext">rendering context</param>
        public void UpdateGpuBuffers(RenderingContext renderingContext)
        {
            ValidateGpuDevice();


            // Scene buffers exist once per scene in-flight frame, so a context that cycles through
            // more frames than the scene holds is rejected.
            if (this.InFlightFramesCount < renderingContext.InFlightFramesCount)
                throw new SharpEngineException($"Scene InFlightFramesCount ({this.InFlightFramesCount}) is smaller than RenderingContext inFlightFramesCount ({renderingContext.InFlightFramesCount}");

            int currentInFlightFrameIndex = this.CurrentInFlightFrameIndex;
            // Lights need copying only when light buffers exist and this frame's copy is marked
            // dirty; each in-flight frame has its own buffer and its own flag.
            bool mustUpdateLights         = this.frameResources != null && this.uniformBuffers != null && this.uniformBuffersDirty != null && this.uniformBuffersDirty[currentInFlightFrameIndex];
            bool mustUpdateData           = this.matrixBlockPool.IsAnyDataBlockDirty(currentInFlightFrameIndex);

            if (!mustUpdateLights && !mustUpdateData)
                return; // nothing has changed since last update - no need to copy any memory

            // Since we are using multiple frames per time, we first need to make sure that the buffers that we are about to update are not in use.
            var fencesList = fences?[currentInFlightFrameIndex];
            // Fences recorded for this frame index by AddFrameFence are waited on with a 3 s
            // timeout (the value is in nanoseconds). The list is then cleared, so a finished fence
            // is not waited on again.
            if (fencesList != null)
            {
                foreach (var fence in fencesList)
                {
                    renderingContext.GpuDevice.WaitForFence(fence, 3_000_000_000, false);   // 3s
                }

                fencesList.Clear();
            }

            // update light buffers
            if (mustUpdateLights)
            {
                // Only this frame's buffer is written here. The other frames keep their dirty
                // flags and are copied when the index reaches them.
                this.uniformBuffers[currentInFlightFrameIndex].WriteToBuffer(this.frameResources);
                this.uniformBuffersDirty[currentInFlightFrameIndex] = false;
            }

            // update WorldMatrices
            this.matrixBlockPool.UpdateDataBlocks(currentInFlightFrameIndex);

            // Counts uploads that actually copied data; returns before this line do not increase
            // it.
            this.frameDataVersion++;
        }


        /// <summary>
        /// Records a fence that must signal before the buffers of frame inFlightBufferIndex are
        /// rewritten. The array grows when the index lies past its end, and is created with
        /// InFlightFramesCount entries when missing. Each list is created on first use, and a fence
        /// already in the list is ignored.
        /// </summary>
        internal void AddFrameFence(int inFlightBufferIndex, Fence fence)
        {
            if (this.fences != null && fences.Length <= inFlightBufferIndex)
                Array.Resize(ref fences, inFlightBufferIndex + 1);
            else if (this.fences == null)
                fences = new List<Fence>[InFlightFramesCount];


            var fencesList = fences[inFlightBufferIndex];
            if (fencesList == null)
            {
                fencesList = new List<Fence>();
                this.fences[inFlightBufferIndex] = fencesList;
            }
            else
            {
                if (fencesList.Contains(fence))
                    return; // already added
            }

            fencesList.Add(fence);
        }

        /// <summary>
        /// Removes the fence from every frame's list, because AddFrameFence lets the same fence be
        /// recorded under several frame indices.
        /// </summary>
        internal void RemoveFrameFence(Fence fence)
        {
            if (this.fences == null)
                return;

            for (int i = 0; i < this.fences.Length; i++)
            {
                var fenceList = this.fences[i];
                fenceList?.Remove(fence);
            }
        }

        /// <summary>
        /// Returns true as soon as any attached view reports IsPresentable, and false when no views
        /// are attached.
        /// </summary>
        internal bool HasPendingSceneViewUpdates()
        {
            lock (sceneViews)
            {
                foreach (var sceneView in sceneViews)
                {
                    if (sceneView.IsPresentable)
                        return true;
                }
            }

            return false;
        }

        
        /// <summary>
        /// Updates the lights data and the GPU buffers that store the lights.
        /// </summary>
        /// <param name="renderingContext"></param>
        public void UpdateSceneAndLightsData(RenderingContext renderingContext)
        {
            // Rebuilds the packed light array from Lights, using enabled non-ambient lights only,
            // grouped as directional, point, then spot. It hands the start indices and counts of
            // each group to every scene view. Ambient lights never take a slot here.
            var lights = this.Lights;

            var gpuDevice = renderingContext.GpuDevice;

            // This count sizes the array and the buffers. It includes spot lights that
            // FillSpotLights later skips, so trailing entries can stay unused.
            int visibleLightsCount = CountNonAmbientLights(lights);

            if (visibleLightsCount > MaxLightsCount)
                throw new SharpEngineException($"Maximum number of lights is bigger that {MaxLightsCount}");


            bool isLightPropertiesChanged = false;

            // if number of lights is different then currently allocated lights array -> release old buffers and descriptor sets after the frame is rendered

            if (frameResources != null && frameResources.Length != visibleLightsCount)
            {
                // An old generation still waiting for release is freed now, so at most one old
                // generation is held at a time.
                if (this.lightsBuffers != null || this.descriptorSets != null)
                    FreeAllLightsDescriptorSets();

                // Release old buffer sets after the frame was rendered
                lightsBuffers        = this.uniformBuffers;
                // The current buffers and sets become the old generation. They are freed only
                // after the frame in flight is rendered, because the GPU may still read them.
                descriptorSets       = this.AllLightsDescriptorSets;

                gpuDevice.ExecuteOnMainThreadAfterFrameRendered(FreeAllLightsDescriptorSets);


                // Setting this to null forces the reallocation below at the new size.
                frameResources                = null;
            }

            if (frameResources == null)
            {
                frameResources           = new LightData[visibleLightsCount];

                // By using Math.Max(1, ), we make sure that at least one Light is always is used and this still corresponds to the GLSL array with 1 Length when no lights are defined
                int totalElementsCount = Math.Max(1,  visibleLightsCount);
                // E.g. 0 lights still give one element of 80 bytes per buffer, and 3 lights give
                // 240 bytes.
                int singleBufferSize   = 80 * totalElementsCount; // size of one LightData element is 80 bytes

                this.uniformBuffers = gpuDevice.CreateBuffers(
                                                bufferSize: singleBufferSize,
                                                buffersCount: this.InFlightFramesCount,
                                                bufferUsage: BufferUsageFlags.StorageBuffer,
                                                itemType: typeof(LightData),
                                                itemsCount: totalElementsCount,
                                                canUseDeviceLocalHostVisibleMemory: true,
                                                name: "AllLightsGpuBufferSets-" + totalElementsCount.ToString()
                                               );
                
                // One dirty flag per buffer, starting false. They are all set further down,
                // because isLightPropertiesChanged becomes true here.
                this.uniformBuffersDirty = new bool[uniformBuffers.Length];

                // The sets come from descriptorPool, which holds InFlightFramesCount * 2 sets, so
                // the old and new generations fit in it together.
                this.AllLightsDescriptorSets = gpuDevice.CreateDescriptorSets(this.AllLightsDescriptorSetLayout, 
                                                                              descriptorPool, 
                                                                              this.InFlightFramesCount, 
                                                                              "AllLightsDescriptorSets",
                                                                              0);
                
                gpuDevice.UpdateDescriptorSets(this.AllLightsDescriptorSets, this.uniformBuffers, DescriptorType.StorageBuffer);
                
                isLightPropertiesChanged = true;

                NotifyChange(SceneDirtyFlags.LightsCountChanged);
            }


            int index = 0; // represents lights index in GLSL array

            // The index counts non-ambient lights in list order, including disabled ones. It is -1
            // without a shadow provider, or when the shadow light is not in Lights.
            int shadowLightIndexInAllLights;
            if (ShadowRenderingProvider != null)
                shadowLightIndexInAllLights = GetShadowLightIndex(lights, ShadowRenderingProvider.ShadowLight);
            else
                shadowLightIndexInAllLights = -1;

            // Groups are packed back to back. E.g. 2 directional, 1 point and 1 spot light give
            // directional entries 0 to 1, point start 2 count 1, and spot start 3 count 1.
            int directionalLightsCountToUse = FillDirectionalLights(lights, this.frameResources, index, ref isLightPropertiesChanged);
            index += directionalLightsCountToUse;
            int pointLightStartIndex        = index;
            int pointLightsCountToUse       = FillPointLights(lights, this.frameResources, index, ref isLightPropertiesChanged);
            index += pointLightsCountToUse;
            int spotLightStartIndex         = index;
            int spotLightsCountToUse        = FillSpotLights(lights, this.frameResources, index, ref isLightPropertiesChanged);


            List<SceneView> currentSceneViews;
            // Only the list reference is taken under the lock; the loop below iterates that same
            // list outside the lock.
            lock (sceneViews)
            {
                currentSceneViews = sceneViews;
            }
            

            // The directional range always starts at 0, because directional lights are filled
            // first.
            foreach (var sceneView in currentSceneViews)
                sceneView.SetSceneParameters(0, 
                                             directionalLightsCountToUse,
                                             pointLightStartIndex, pointLightsCountToUse,
                                             spotLightStartIndex,  spotLightsCountToUse,
                                             shadowLightIndexInAllLights);


            if (isLightPropertiesChanged)
                NotifyChange(SceneDirtyFlags.LightPropertiesChanged);

            this.LightsCount = visibleLightsCount;

            // Mark that data has changed and that buffers need to be updated
            if (this.uniformBuffersDirty != null)
            {
                // Changed light data marks every frame's buffer dirty, so UpdateGpuBuffers
                // rewrites each buffer when its frame comes up.
                if (isLightPropertiesChanged)
                {
                    for (int i = 0; i < this.uniformBuffersDirty.Length; i++)
                        this.uniformBuffersDirty[i] = true;
                }
            }


            // Notify all RenderingLayers that use custom camera or custom ambient light color that settings have changed
            foreach (var renderingLayer in this.renderingLayerList)
            {
                // Layers with their own camera or ambient color keep separate scene descriptor
                // sets, which are refreshed here as well.
                if (renderingLayer.CustomCamera != null || renderingLayer.CustomAmbientLightColor != null)
                    renderingLayer.UpdateCustomSceneDescriptorSet(renderingContext);
            }
        }


        /// <summary>
        /// Frees the old generation of light descriptor sets one at a time, which descriptorPool
        /// allows because it was created with allowFreeDescriptorSet. It then disposes only the old
        /// light buffers. It does nothing once the device handle or GpuDevice is gone, and runs
        /// both directly and as a callback after the frame is rendered.
        /// </summary>
        private unsafe void FreeAllLightsDescriptorSets()
        {
            var currentDevice = this.device;
            if (currentDevice.IsNull() || this.GpuDevice == null || this.GpuDevice.IsDisposed)
                return;
            
            // Release old descriptor sets
            if (this.descriptorSets != null)
            {
                for (int i = 0; i < this.descriptorSets.Length; i++)
                {
                    var descriptorSet = this.descriptorSets[i];
                    this.GpuDevice.Vk.FreeDescriptorSets(this.device, this.descriptorPool, 1, &descriptorSet);
                }

                descriptorSets = null;
            }

            // Release old light buffers
            DisposeLightBuffers(true, false);
        }

        /// <summary>
        /// Returns the light's position among non-ambient lights in list order; ambient lights are
        /// not counted, disabled ones are. E.g. [ambient, directional A, point B] searched for B
        /// gives 1. A light not in the list, or a null argument, gives -1. Lights are compared by
        /// reference.
        /// </summary>
        internal static int GetShadowLightIndex(IList<ILight> lights, ILight lookForLight)
        {
            if (lights == null || lookForLight == null)
                return -1;
            
            int allLightsIndex = 0;

            int numberOfLights = lights.Count;
            for (int i = 0; i < numberOfLights; i ++)
            {
                if (ReferenceEquals(lights[i], lookForLight))
                    return allLightsIndex;

                if (!(lights[i] is IAmbientLight))
                    allLightsIndex++;
            }

            return -1; // not found
        }
        
        /// <summary>
        /// Writes enabled directional lights starting at initialIndex and returns how many it
        /// wrote, stopping when the array is full. Spot lights are excluded because FillSpotLights
        /// places them.
        /// </summary>
        private static int FillDirectionalLights(IList<ILight>? lights, LightData[] allLightsArray, int initialIndex, ref bool isAnyLightChanged)
        {
            if (lights == null)
                return 0;

            var renderedLightsCount = 0;

            var allLightsCount = allLightsArray.Length;

            var lightsCount = lights.Count;
            for (var i = 0; i < lightsCount; i++)
            {
                var light = lights[i];

                // Exclude ISpotLight that inherits from IDirectionalLight
                var directionalLightItem = light as IDirectionalLight;
                if (directionalLightItem != null && !(light is ISpotLight) && light.IsEnabled)
                {
                    if (initialIndex >= allLightsCount)
                        break;

                    isAnyLightChanged |= UpdateDirectionalLightData(directionalLightItem, ref allLightsArray[initialIndex]);

                    renderedLightsCount++;
                    initialIndex++;
                }
            }

            return renderedLightsCount;
        }

        /// <summary>
        /// Works like FillDirectionalLights, but for point lights, which go right after the
        /// directional range.
        /// </summary>
        private static int FillPointLights(IList<ILight>? lights, LightData[] allLightsArray, int initialIndex, ref bool isAnyLightChanged)
        {
            if (lights == null)
                return 0;


            var renderedLightsCount = 0;

            var allLightsCount = allLightsArray.Length;

            var lightsCount = lights.Count;
            for (var i = 0; i < lightsCount; i++)
            {
                var light = lights[i];

                // Exclude ISpotLight that inherits from IPointLight
                var pointLightItem = light as IPointLight;
                if (pointLightItem != null && !(light is ISpotLight) && light.IsEnabled)
                {
                    if (initialIndex >= allLightsCount)
                        break;

                    isAnyLightChanged |= UpdatePointLightData(pointLightItem, ref allLightsArray[initialIndex]);

                    renderedLightsCount++;
                    initialIndex++;
                }
            }

            return renderedLightsCount;
        }

        /// <summary>
        /// Places enabled spot lights after the point range. A light whose computed Range (phi) is
        /// not positive is written but not counted. The index does not advance, so the next spot
        /// light overwrites that entry, and the skipped light's changes are not reported.
        /// </summary>
        private static int FillSpotLights(IList<ILight>? lights, LightData[] allLightsArray, int initialIndex, ref bool isAnyLightChanged)
        {
            if (lights == null)
                return 0;

            var renderedLightsCount = 0;

            var allLightsCount = allLightsArray.Length;

            var lightsCount = lights.Count;
            for (var i = 0; i < lightsCount; i++)
            {
                var light = lights[i];

                var spotLightItem = light as ISpotLight;
                if (spotLightItem != null && light.IsEnabled)
                {
                    if (initialIndex >= allLightsCount)
                        break;
                    
                    bool isChanged = UpdateSpotLightData(spotLightItem, ref allLightsArray[initialIndex]);

                    // Only spot lights with positive angle are used
                    if (allLightsArray[initialIndex].Range > 0)
                    {
                        renderedLightsCount++;
                        initialIndex++;
                        isAnyLightChanged |= isChanged;
                    }
                }
            }

            return renderedLightsCount;
        }


        // Returns true if the light data is changed
        private static bool UpdateDirectionalLightData(IDirectionalLight directionalLight, ref LightData lightToFill)
        {
            // LightData fields are reused per light kind: Ambient holds the light color and
            // Diffuse holds the specular color. For a directional light only Direction, Ambient
            // and Diffuse count as changes. The other fields are set to fixed values on every
            // call.
            bool isChanged = false;
            var directionVector = directionalLight.GetNormalizedDirection();

            lightToFill.Position = Vector3.Zero;
            lightToFill.Range    = 0;

            if (lightToFill.Direction != directionVector)
            {
                lightToFill.Direction = directionVector;
                isChanged = true;
            }

            lightToFill.Intensity = 0;

            if (lightToFill.Ambient != directionalLight.Color)
            {
                lightToFill.Ambient = directionalLight.Color;
                isChanged           = true;
            }


            lightToFill.Spread = 0;

            if (directionalLight is ISpecularColorLight specularColorLight)
            {
                if (lightToFill.Diffuse != specularColorLight.SpecularColor)
                {
                    lightToFill.Diffuse = specularColorLight.SpecularColor;
                    isChanged           = true;
                }
            }

            lightToFill.Attenuation = Vector3.Zero;

            lightToFill.Cutoff = 10000;


            return isChanged;
        }

        private static bool UpdatePointLightData(IPointLight pointLight, ref LightData lightToFill)
        {
            // For point lights, Cutoff holds Range. Position, color, specular color, attenuation
            // and range are compared before writing, so a light that did not change reports false.
            bool isChanged = false;
            
            if (lightToFill.Position != pointLight.Position)
            {
                lightToFill.Position = pointLight.Position;
                isChanged = true;
            }


            lightToFill.Range     = 0;
            lightToFill.Direction = Vector3.Zero;
            lightToFill.Intensity = 0;

            if (lightToFill.Ambient != pointLight.Color)
            {
                lightToFill.Ambient = pointLight.Color;
                isChanged           = true;
            }
            
            lightToFill.Spread = 0;

            if (pointLight is ISpecularColorLight specularColorLight)
            {
                if (lightToFill.Diffuse != specularColorLight.SpecularColor)
                {
                    lightToFill.Diffuse = specularColorLight.SpecularColor;
                    isChanged           = true;
                }
            }

            if (lightToFill.Attenuation != pointLight.Attenuation)
            {
                lightToFill.Attenuation = pointLight.Attenuation;
                isChanged = true;
            }

            if (lightToFill.Cutoff != pointLight.Range)
            {
                lightToFill.Cutoff = pointLight.Range;
                isChanged = true;
            }

            return isChanged;
        }
        
        private static bool UpdateSpotLightData(ISpotLight spotLight, ref LightData lightToFill)
        {
            // For spot lights, Range stores phi, Intensity stores theta, Spread stores the
            // falloff, and Cutoff stores the light's Range.
            var directionVector = spotLight.GetNormalizedDirection();

            float theta    = spotLight.GetSpotLightTheta();
            float phi      = spotLight.GetSpotLightPhi();
            float fallOff  = spotLight.FallOff;

            // A falloff of zero or less is replaced by 2; e.g. FallOff -1 is written as Spread 2.
            if (fallOff <= 0)
                fallOff = 2;

            bool isChanged = false;

            
            if (lightToFill.Position != spotLight.Position)
            {
                lightToFill.Position = spotLight.Position;
                isChanged = true;
            }


            if (lightToFill.Range != phi)
            {
                lightToFill.Range = phi;
                isChanged    = true;
            }

            if (lightToFill.Direction != directionVector)
            {
                lightToFill.Direction = directionVector;
                isChanged     = true;
            }

            if (lightToFill.Intensity != theta)
            {
                lightToFill.Intensity = theta;
                isChanged    = true;
            }

            if (lightToFill.Ambient != spotLight.Color)
            {
                lightToFill.Ambient = spotLight.Color;
                isChanged           = true;
            }


            if (lightToFill.Spread != fallOff)
            {
                lightToFill.Spread = fallOff;
                isChanged          = true;
            }


            if (spotLight is ISpecularColorLight specularColorLight)
            {
                if (lightToFill.Diffuse != specularColorLight.SpecularColor)
                {
                    lightToFill.Diffuse = specularColorLight.SpecularColor;
                    isChanged           = true;
                }
            }

            if (lightToFill.Attenuation != spotLight.Attenuation)
            {
                lightToFill.Attenuation = spotLight.Attenuation;
                isChanged = true;
            }

            if (lightToFill.Cutoff != spotLight.Range)
            {
                lightToFill.Cutoff = spotLight.Range;
                isChanged = true;
            }
            
            return isChanged;
        }


        /// <summary>
        /// Collects the total ambient light color of all enabled ambient lights.
        /// </summary>
        /// <param name="lights">List of all lights in the scene</param>
        /// <returns>Combined ambient light color.</returns>
        public static Color3 CollectAmbientLightColor(IList<ILight> lights)
        {
            // Adds the Color of each enabled ambient light with Color3 addition, starting from
            // Black. A null list, or one with no ambient lights, gives Black.
            Color3 ambientColor = Color3.Black;

            if (lights == null)
                return ambientColor;

            int lightsCount = lights.Count;
            for (int i = 0; i < lightsCount; i ++)
            {
                if (lights[i] is IAmbientLight ambientLight && ambientLight.IsEnabled)
                    ambientColor = ambientColor + ambientLight.Color;
            }

            return ambientColor;
        }

        /// <summary>
        /// Counts enabled lights that are not ambient. This sizes the packed light array, so
        /// disabled and ambient lights take no slot.
        /// </summary>
        internal static int CountNonAmbientLights(IList<ILight> lights)
        {
            if (lights == null)
                return 0;

            int nonAmbientLightsCount = 0;
            for (int i = 0; i < lights.Count; i ++)
            {
                if (!(lights[i] is IAmbientLight) && lights[i].IsEnabled)
                    nonAmbientLightsCount++;
            }

            return nonAmbientLightsCount;
        }



        /// <summary>
        /// Releases rendering-related resources that are not used anymore by this <see cref="Scene"/>.
        /// <para>
        /// This can dispose SceneNodes that were removed from the Scene (with their materials and meshes),
        /// clear the scene caches and free empty memory blocks.
        /// </para>
        /// </summary>
        public void Cleanup(bool disposeDisconnectedSceneNodes   = false, 
                            bool disposeMaterialsOnDisconnectedSceneNodes = false, 
                            bool disposeMeshesOnDisconnectedSceneNodes = false, 
                            bool cleanAllSceneCaches             = false,
                            bool freeEmptyMemoryBlocks           = true)
        {
            // Always processes submitted frames and runs update actions, and never cleans effect
            // caches.
            CleanupInternal(disposeDisconnectedSceneNodes, 
                            disposeMaterialsOnDisconnectedSceneNodes, 
                            disposeMeshesOnDisconnectedSceneNodes, 
                            true, 
                            true, 
                            freeEmptyMemoryBlocks,
                            cleanAllSceneCaches, 
                            false);
        }

        /// <summary>
        /// Runs cleanup in a fixed order: disconnected nodes, dead weak references, scene caches,
        /// then the device's submitted frames and update actions. After that come the matrix pool,
        /// every effect and the memory allocator. Last, when cleanAllEffectCaches is set, the
        /// effects manager and the tracked resources are cleaned.
        /// </summary>
        internal void CleanupInternal(bool disposeDisconnectedSceneNodes, 
                                      bool disposeMaterialsOnDisconnectedSceneNodes, 
                                      bool disposeMeshesOnDisconnectedSceneNodes, 
                                      bool processSubmittedFrames, 
                                      bool runUpdateActions, 
                                      bool freeEmptyMemoryBlocks,
                                      bool cleanAllSceneCaches, 
                                      bool cleanAllEffectCaches)
        {
            // cleanup SceneNodes that are removed but not disposed
            if (disposeDisconnectedSceneNodes && SceneNodeRefs.Count > 0)
            {
                // Disposing materials or meshes walks all references from the end and passes each
                // live node to DisposeSceneNode. Every weak reference goes back to WeakNodePool
                // for reuse, and the list is emptied. Without either flag, only dead references
                // are dropped.
                if (disposeMeshesOnDisconnectedSceneNodes || disposeMaterialsOnDisconnectedSceneNodes)
                {
                    for (var i = SceneNodeRefs.Count - 1; i >= 0; i--)
                    {
                        var possiblyRemovedSceneNodeWeakRef = SceneNodeRefs[i];
                        if (possiblyRemovedSceneNodeWeakRef.TryGetTarget(out var possiblyRemovedSceneNode))
                        {
                            DisposeSceneNode(possiblyRemovedSceneNode, disposeMaterialsOnDisconnectedSceneNodes, disposeMeshesOnDisconnectedSceneNodes);
                        }

                        WeakNodePool.Push(possiblyRemovedSceneNodeWeakRef);
                    }   

                    SceneNodeRefs.Clear();
                }
                else if (runUpdateActions)
                {
                    RemoveDeadNodeRefs();
                }
            }

            if (runUpdateActions && SceneNodeRefs.Count > 0)
                RemoveDeadNodeRefs();

            if (cleanAllSceneCaches)
            {
                recycledMaterials.Clear();
                WeakNodePool.Clear();
                ReleaseCachedObjects(false);
            }

            if (processSubmittedFrames)
                GpuDevice?.ProcessSubmittedFrames();

            if (runUpdateActions)
                GpuDevice?.RunAllUpdateActions();

            // freeEmptyMemoryBlocks reaches the pool, every effect and the allocator, so one flag
            // controls the release of empty blocks in all three.
            matrixBlockPool?.Cleanup(cleanAllEffectCaches, freeEmptyMemoryBlocks, null);

            var allEffects = this.EffectsManager.Effects;
            for (var i = 0; i < allEffects.Count; i++)
            {
                allEffects[i].Cleanup(cleanAllEffectCaches, freeEmptyMemoryBlocks);
            }


            GpuDevice?.MemoryAllocator.Cleanup(cleanAllEffectCaches, freeEmptyMemoryBlocks);

            if (cleanAllEffectCaches)
            {
                EffectsManager.Cleanup();

                if (SharpEngine.Utilities.ResourceTracker.IsTrackingResources)
                    SharpEngine.Utilities.ResourceTracker.CleanTrackedResources(); // Call CleanTrackedResources after EffectsManager.Cleanup()
            }
        }

        /// <summary>
        /// Destroys the descriptor pool, which in Vulkan also frees every set allocated from it,
        /// and disposes the world matrix set factory. Layouts are destroyed only when disposing;
        /// SetInFlightFramesCount passes false so CreateDescriptorResources can reuse them. A null
        /// factory means the objects were already destroyed, and the call returns early.
        /// </summary>
        private unsafe void DestroyDescriptorObjects(bool disposing)
        {
            if (this.GpuDevice == null || this.GpuDevice.IsDisposed || this.descriptorSetFactory == null)
                return; // ignore when we are already disposed

            var vkDevice = this.device;
            if (vkDevice.IsNull())
                return;

            var vk = this.GpuDevice.Vk;

            if (disposing)
            {
                if (this.AllWorldMatricesDescriptorSetLayout.IsNotNull())
                {
                    vk.DestroyDescriptorSetLayout(vkDevice, this.AllWorldMatricesDescriptorSetLayout, null);
                    this.AllWorldMatricesDescriptorSetLayout = DescriptorSetLayout.Null;
                }

                if (this.SceneDescriptorSetLayout.IsNotNull())
                {
                    vk.DestroyDescriptorSetLayout(vkDevice, this.SceneDescriptorSetLayout, null);
                    this.SceneDescriptorSetLayout = DescriptorSetLayout.Null;
                }

                if (this.AllLightsDescriptorSetLayout.IsNotNull())
                {
                    vk.DestroyDescriptorSetLayout(vkDevice, this.AllLightsDescriptorSetLayout, null);
                    this.AllLightsDescriptorSetLayout = DescriptorSetLayout.Null;
                }
            }
            

            if (this.descriptorPool.IsNotNull())
            {
                vk.DestroyDescriptorPool(vkDevice, descriptorPool, null);
                descriptorPool = DescriptorPool.Null;
            }


            if (this.descriptorSetFactory != null)
            {
                this.descriptorSetDisposeToken.Dispose();
                this.descriptorSetFactory = null;
            }
        }

        /// <summary>
        /// lightsBuffers is the old generation waiting for release, and uniformBuffers the current
        /// one; each flag selects one of them. Disposing the current one also drops its dirty
        /// flags, which makes UpdateGpuBuffers skip light uploads until the buffers are recreated.
        /// </summary>
        private void DisposeLightBuffers(bool disposeOldLightBuffers = true, bool disposeCurrentLightBuffers = true)
        {
            var vkDevice = this.device;
            if (vkDevice.IsNull() || this.GpuDevice == null || this.GpuDevice.IsDisposed)
                return;
            
            if (this.lightsBuffers != null && disposeOldLightBuffers)
            {
                for (int i = 0; i < this.lightsBuffers.Length; i++)
                    this.lightsBuffers[i].Dispose();

                this.lightsBuffers = null;
            }
            
            if (this.uniformBuffers != null && disposeCurrentLightBuffers)
            {
                for (int i = 0; i < this.uniformBuffers.Length; i++)
                    this.uniformBuffers[i].Dispose();

                this.uniformBuffers = null;
                this.uniformBuffersDirty = null;
            }
        }


        /// <summary>
        /// Frees each created command buffer back to the graphics pool and sets its slot to Null,
        /// so a repeated call frees nothing twice. The array itself is kept.
        /// </summary>
        private unsafe void FreeGraphicsCommandBuffers()
        {
            var vkDevice = this.device;
            if (vkDevice.IsNull() || this.GpuDevice == null || this.GpuDevice.IsDisposed)
                return;

            if (this.commandBuffers != null)
            {
                for (int i = 0; i < this.commandBuffers.Length; i++)
                {
                    var commandBuffer = this.commandBuffers[i];
                    if (commandBuffer.IsNotNull())
                    {
                        this.GpuDevice.Vk.FreeCommandBuffers(vkDevice, this.GpuDevice.GraphicsCommandPool, 1, &commandBuffer);
                        this.commandBuffers[i] = CommandBuffer.Null;
                    }
                }
            }
        }


        #region IDisposable implementation

        /// <summary>
        /// Disposes the object and releases all the acquired unmanaged resourcees
        /// </summary>
        public void Dispose()
        {
            CheckAndDispose(true);
        }

        internal void DisposeChecked(bool disposing)
        {
            CheckAndDispose(disposing);
        }

        /// <summary>
        /// Releases resources in order: scene views first, then, only when disposing, managed
        /// objects, nodes and layers, command buffers, pending device work, light buffers, the
        /// matrix pool and the effects manager. Last come the descriptor objects, which are
        /// destroyed on both paths. Each stage logs its exceptions instead of rethrowing them, so a
        /// failure in one stage does not stop the next.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.GpuDevice != null && this.GpuDevice.IsDisposed)
            {
                Utilities.Log.Warn?.Write(FullTypeName, this.Id, "GpuDevice was already disposed therefore Scene is being disposed without cleaning up resources");
                return;
            }

            // Tell all SceneViews to release resources
            try
            {
                var localSceneViews = sceneViews;
                if (localSceneViews != null && localSceneViews.Count > 0)
                {
                    // Views are disposed from the end of the list, and the list is then cleared,
                    // so no view stays attached.
                    for (var i = localSceneViews.Count - 1; i >= 0; i--)
                    {
                        var sceneView = localSceneViews[i];
                        if (sceneView != null && !sceneView.IsDisposed)
                        {
                            sceneView.DisposeChecked(disposing);
                        }
                    }

                    localSceneViews.Clear();
                }
            }
            catch (Exception ex)
            {
                Utilities.Log.Error?.Write(FullTypeName, this.Id, "Error in releasing SceneView resources: " + ex.Message, ex);
            }


            try
            {
                // Release managed resources
                if (disposing)
                {
                    sceneContext.Shutdown();
                    
                    if (ShadowRenderingProvider != null)
                    {
                        ShadowRenderingProvider.Dispose();
                        ShadowRenderingProvider = null;
                    }
                    
                    BackgroundSpritesRenderingLayer?.Clear();
                    OverlaySpritesRenderingLayer?.Clear();

                    var allSpriteBatches = spriteBatches;
                    if (allSpriteBatches.Count > 0)
                    {
                        for (int i = 0; i < allSpriteBatches.Count; i++)
                            allSpriteBatches[i].Dispose();
                        
                        allSpriteBatches.Clear();
                    }
                    
                    AnimationRefs.Clear();


                    // Calling RootNode.DisposeWithAllChildren will dispose all childrens
                    RootNode.DisposeWithAllChildren(true, true, true, false); 

                    for (int i = 0; i < renderingLayerList.Count; i++)
                        renderingLayerList[i].Clear();

                    materialReferences?.Clear();

                    DisposeTrackedNodes();

                    WeakNodePool.Clear();
                    recycledMaterials.Clear();
                    ReleaseCachedObjects(true);

                    if (lineCapRasterizer != null)
                    {
                        lineCapRasterizer.DisposeResources(disposing);
                        lineCapRasterizer = null;
                    }

                    if (renderingState != null)
                    {
                        renderingState.DisposeChecked(disposing);
                        renderingState = null;
                    }

                    if (materialSorter != null)
                    {
                        materialSorter.DisposeWhen(disposing);
                        materialSorter = null;
                    }

                    // Command buffers are freed before the device runs its pending frames and
                    // update actions.
                    FreeGraphicsCommandBuffers();

                    // Make sure that pendingChanges and other cached changes are executed
                    if (GpuDevice != null && !GpuDevice.IsDisposed)
                    {
                        GpuDevice.ProcessSubmittedFrames();
                        GpuDevice.RunAllUpdateActions();
                        GpuDevice.MemoryAllocator.Cleanup(false, true);
                    }
                    
                    DisposeLightBuffers(true, true);

                    matrixBlockPoolToken.Dispose();
                    effectsManagerDisposeToken.Dispose();

                    // A device that is itself disposing is not asked to remove the scene.
                    if (GpuDevice != null && !GpuDevice.IsDisposed && !GpuDevice.IsDisposing)
                    {
                        GpuDevice.RemoveScene(this);
                    }
                }


                DestroyDescriptorObjects(true);
                // With device set to Null, the helpers that check device.IsNull() return early on
                // any later call.
                device = Device.Null;
            }
            catch (Exception ex)
            {
                Utilities.Log.Error?.Write(FullTypeName, this.Id, "Error in releasing resources: " + ex.Message, ex);
            }
        }

        #endregion


        /// <summary>
        /// Registers the mesh for skeleton animation only when it has a skeleton.
        /// </summary>
        private void AddSkeletonMeshNode(MeshModelNode meshModelNode)
        {
            if (meshModelNode.Mesh != null && meshModelNode.Mesh.Skeleton != null)
                AddAnimatedSkeletonMesh(meshModelNode.Mesh, meshModelNode.Mesh.Skeleton);
        }

        /// <summary>
        /// Removes the mesh from skeleton animation only when it has a skeleton, mirroring
        /// AddSkeletonMeshNode.
        /// </summary>
        private void RemoveSkeletonMeshNode(MeshModelNode meshModelNode)
        {
            if (meshModelNode.Mesh != null && meshModelNode.Mesh.Skeleton != null)
                RemoveAnimatedSkeletonMesh(meshModelNode.Mesh);
        }
        
        /// <summary>
        /// Callback used by the matrix block pool. It returns null once descriptorSetFactory is
        /// gone, and FreePoolDescriptorSets then does nothing.
        /// </summary>
        private DescriptorSet[]? CreatePoolDescriptorSets(GpuBuffer[] allGpuBuffers)
        {
            return descriptorSetFactory?.CreateDescriptorSets(allGpuBuffers); 
        }

        private void FreePoolDescriptorSets(DescriptorSet[] descriptorSets)
        {
            descriptorSetFactory?.FreeDescriptorSets(descriptorSets);
        }
    }
}
