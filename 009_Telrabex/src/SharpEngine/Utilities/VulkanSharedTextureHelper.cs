/*
 * Checks whether a GPU supports images whose memory can be shared with other APIs or processes. It
 * creates such images either with newly allocated exportable memory or by importing an existing
 * handle, and it exports memory and semaphores as Win32 handles or POSIX file descriptors. Both
 * create paths build an ImageCreateInfo with an ExternalMemoryImageCreateInfo in its pNext chain,
 * create the image, obtain memory and bind it at offset 0, and destroy the image again if
 * allocation or binding fails. CreateSharedGpuImage builds on the exporting path by adding an
 * image view and a GpuImage object. The export methods expect memory or semaphores that were
 * created with a matching external handle type.
 */
using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Semaphore = Telrabex.Vulkan.Semaphore;

namespace Telrabex.SharpEngine.Utilities
{
    public static class VulkanSharedTextureHelper
    {
        private static readonly string _log = typeof(VulkanSharedTextureHelper).FullName;


        /// <summary>
        /// Asks the driver, through GetPhysicalDeviceImageFormatProperties2 with external-memory
        /// structures chained onto both the query and the result, whether a 2D image with this
        /// format, usage and tiling can use the handle type. It returns true only when the call
        /// succeeds and the Importable feature bit is set, and it returns false at once on devices
        /// below API 1.1.
        /// </summary>
        public static unsafe bool IsSharedTextureSupported(VulkanDevice vulkanDevice, Format imageFormat, ImageUsageFlags imageUsage, ImageTiling imageTiling, ExternalMemoryHandleTypeFlags handleType)
        {
            // Vulkan 1.1 is required for shared textures
            if (vulkanDevice.ApiVersion < new Version(1, 1, 0))
            {
                Log.Warn?.Write("Shared textures are not supported because Vulkan version must be at least 1.1. Version of the GPU device is " + vulkanDevice.ApiVersion.ToString());
                return false;
            }

            // Chained behind imageFormatInfo through PNext so the query covers the handle type;
            // this and the other structures are stack locals, so their addresses are only valid
            // during this call.
            var externalImageFormatInfo = new PhysicalDeviceExternalImageFormatInfo()
            {
                SType = StructureType.PhysicalDeviceExternalImageFormatInfoKhr,
                HandleType = handleType,
            };

            var imageFormatInfo = new PhysicalDeviceImageFormatInfo2()
            {
                SType = StructureType.PhysicalDeviceImageFormatInfo2Khr,
                Format = imageFormat,
                Type = ImageType.ImageType2D,
                Tiling = imageTiling, 
                Flags = ImageCreateFlags.None,
                Usage = imageUsage,
                PNext = &externalImageFormatInfo
            };


            // The driver fills this through the PNext of imageFormatProps, and its
            // ExternalMemoryFeatures are read after the call.
            var externalImageFormatProps = new ExternalImageFormatProperties()
            {
                SType = StructureType.ExternalImageFormatPropertiesKhr
            };

            var imageFormatProps = new ImageFormatProperties2()
            {
                SType = StructureType.ImageFormatProperties2Khr,
                PNext = &externalImageFormatProps
            };
    
            var getResult = VulkanInstance.Vk.GetPhysicalDeviceImageFormatProperties2(vulkanDevice.PhysicalDevice, &imageFormatInfo, &imageFormatProps);

            var canBeImported = (getResult == Result.Success) && (externalImageFormatProps.ExternalMemoryProperties.ExternalMemoryFeatures & ExternalMemoryFeatureFlags.Importable) != 0;
            
            // It seems that driver version 553.05 (latest on 26 Sep 2024) or 516.94. that is used in CI because Intel iGPU drivers are outdated don't support checking shared texture support correctly.
            // Because of this we do not log a warning when GPU name is "Intel(R) UHD Graphics 600" (GitHub CI runner name)
            // (On newest Intel drivers 31.0.101.5590 this issue is fixed)
            if (!canBeImported && !vulkanDevice.GpuName.Contains("Intel(R) UHD Graphics 600"))
            {
                Log.Warn?.Write($"Shared textures of type {handleType} are not supported. Format: {imageFormat}, Usage: {imageUsage}. Tiling: {imageTiling}. GetPhysicalDeviceImageFormatProperties2 returned: {getResult}. Texture can be importable: {externalImageFormatProps.ExternalMemoryProperties.ExternalMemoryFeatures}");
            }

            return canBeImported;
        }

        /// <summary>
        /// Creates the image and its exportable memory through CreateSharedVulkanTexture, then adds
        /// a 2D color view and wraps the image, view and memory in a GpuImage. Returns null when
        /// creation fails or yields no image or no memory.
        /// </summary>
        public static unsafe GpuImage? CreateSharedGpuImage(VulkanDevice gpuDevice, int imageWidth, int imageHeight, Format format, ImageTiling imageTiling, ImageUsageFlags imageUsage, ExternalMemoryHandleTypeFlags handleType, bool isDedicatedMemoryOnly, ImageCreateFlags flags, string? name = null)
        {
            if (!CreateSharedVulkanTexture(gpuDevice, imageWidth, imageHeight, format, imageTiling, imageUsage, handleType, isDedicatedMemoryOnly, flags, name, out var vkTexture, out var vulkanMemory))
                return null;

            if (vkTexture.IsNull() || vulkanMemory == null)
                return null;


            // The view covers the single mip level and single array layer the image is created
            // with, using identity swizzle on all four channels.
            var imageViewCreateInfo = new ImageViewCreateInfo()
            {
                SType = StructureType.ImageViewCreateInfo,
                Image = vkTexture,
                ViewType = ImageViewType.ImageViewType2D,
                Format = format,
                Components = new ComponentMapping(ComponentSwizzle.Identity,
                    ComponentSwizzle.Identity, ComponentSwizzle.Identity, ComponentSwizzle.Identity),
                SubresourceRange = new ImageSubresourceRange(ImageAspectFlags.Color, 0, 1, 0, 1)
            };

            ImageView imageView;
            Log.LogAndCheckResult(gpuDevice.Vk.CreateImageView(gpuDevice.Device, &imageViewCreateInfo, pAllocator: null, &imageView), _log, "CreateSharedVulkanTexture CreateImageView");


            // NOTE: we can also set out layout to ImageLayout.TransferSrcOptimal or ImageLayout.TransferDstOptimal
            var imageLayout = ImageLayout.Undefined;
            // Undefined layout, no access and all graphics stages form the tracked starting state,
            // matching the image's InitialLayout, so the first use has to transition the image out
            // of Undefined.
            var imageAccess = AccessFlags.None;
            var pipelineTask = PipelineStageFlags.AllGraphics;


            // Also records whether the memory is dedicated and marks the contents as premultiplied
            // alpha.
            var gpuImage = new GpuImage(gpuDevice, vkTexture, imageView, vulkanMemory,
                                        width: imageWidth, height: imageHeight, format, 
                                        imageAspectFlags: ImageAspectFlags.Color, imageUsage, 
                                        mipsCount: 1, sampleCount: SampleCountFlags.SampleCount1, 
                                        ImageTiling.Optimal, currentImageLayout: imageLayout, currentImageAccessMask: imageAccess, currentImageStageMask: pipelineTask,
                                        externalMemoryHandleTypeFlags: handleType,
                                        name: name)
            {
                IsDedicatedAllocation = isDedicatedMemoryOnly,
                IsPreMultipliedAlpha = true
            };

            return gpuImage;
        }

        /// <summary>
        /// Creates a single-mip, single-layer 2D image with the handle type on its
        /// ExternalMemoryImageCreateInfo, allocates device-local memory for that handle type
        /// through AllocateMemory, and binds the memory at offset 0. On success vkImage and
        /// vulkanMemory hold the new objects. On an allocation exception or a failed bind, both are
        /// reset to null values, the image is destroyed and false is returned.
        /// </summary>
        public static unsafe bool CreateSharedVulkanTexture(VulkanDevice vulkanDevice, int imageWidth, int imageHeight, Format format, ImageTiling imageTiling, ImageUsageFlags imageUsage, ExternalMemoryHandleTypeFlags handleType, bool isDedicatedMemoryOnly, ImageCreateFlags flags, string? name, out Image vkImage, out VulkanMemoryInfo? vulkanMemory)
        {
            var vk = vulkanDevice.Vk;


            var externalMemoryImageCreateInfo = new ExternalMemoryImageCreateInfo()
            {
                SType = StructureType.ExternalMemoryImageCreateInfo,
                HandleTypes = handleType
            };

            var imageCreateInfo = new ImageCreateInfo()
            {
                SType = StructureType.ImageCreateInfo,
                ImageType = ImageType.ImageType2D,
                Format = format,
                Extent = new Extent3D((uint)imageWidth, (uint)imageHeight, 1),
                MipLevels = 1,
                ArrayLayers = 1,
                Samples = SampleCountFlags.SampleCount1,
                Tiling = imageTiling,
                Usage = imageUsage,
                InitialLayout = ImageLayout.Undefined,
                Flags = flags,
                SharingMode = SharingMode.Exclusive,
                // PNext must be the External Memory Info
                PNext = &externalMemoryImageCreateInfo
            };

            // A null name falls back to a fixed default, and the memory gets the same name with a
            // _Mem suffix.
            var nameToSet = name ?? "SharedVulkanTexture";

            Image newImage;
            Log.LogAndCheckResult(vk.CreateImage(vulkanDevice.Device, &imageCreateInfo, pAllocator: null, &newImage), _log, "CreateSharedVulkanTexture CreateImage");
            newImage.SetName(vulkanDevice, nameToSet);

            // Assigned before allocation so the out value is set on every path; the failure paths
            // overwrite it with Image.Null.
            vkImage = newImage;

            try
            {
                // A VulkanException from allocation is caught so the image already created can be
                // destroyed and false returned instead of the exception propagating.
                vulkanMemory = vulkanDevice.AllocateMemory(newImage, MemoryPropertyFlags.DeviceLocal, true, handleType, 0, nameToSet + "_Mem");
            }
            catch (VulkanException ex)
            {
                vulkanMemory = null;
                vkImage = Image.Null;
                
                Log.Error?.Write(_log, $"Failed to allocate shared texture with handleType {handleType} because of exception: {ex.Message}");

                vk.DestroyImage(vulkanDevice.Device, newImage, pAllocator: null);
                return false;
            }
            
            // When isDedicatedMemoryOnly (create textures this way only when they cannot fit in global buffer)
            // we can bind only the required parts of memory
            var result = vulkanMemory.GpuMemory.BindImageMemory(vkImage, memoryOffset: 0, isDedicatedMemoryOnly);
            // On a failed bind the image is destroyed first, then the memory is disposed, and only
            // then are the out values cleared.
            if (result != Result.Success)
            {
                Log.Error?.Write(_log, $"Failed to create shared image of handleType {handleType}");

                vk.DestroyImage(vulkanDevice.Device, vkImage, pAllocator: null);
                vulkanMemory.GpuMemory?.Dispose();

                vulkanMemory = null;
                vkImage = Image.Null;
                
                return false;
            }

            return true;
        }


        /// <summary>
        /// Imports an existing shared handle as the memory of a new 2D image. It creates the image,
        /// reads its memory requirements, picks a device-local memory type, allocates with an
        /// ImportMemoryWin32HandleInfoKHR carrying the handle, and binds at offset 0. It returns
        /// false and destroys the image if allocation or binding fails; on success sharedGpuMemory
        /// holds the imported allocation.
        /// </summary>
        public static unsafe bool CreateVulkanTextureFromSharedHandle(VulkanDevice vulkanDevice, int imageWidth, int imageHeight, Format format, ImageTiling imageTiling, ImageUsageFlags imageUsage, ExternalMemoryHandleTypeFlags handleType, bool isDedicatedMemoryOnly, nint sharedHandle, out Image vkImage, out GpuMemory? sharedGpuMemory)
        {
            var externalMemoryImageCreateInfo = new ExternalMemoryImageCreateInfo()
            {
                SType = StructureType.ExternalMemoryImageCreateInfo,
                HandleTypes = handleType
            };

            var imageCreateInfo = new ImageCreateInfo()
            {
                SType = StructureType.ImageCreateInfo,
                ImageType = ImageType.ImageType2D,
                Format = format,
                Extent = new Extent3D((uint)imageWidth, (uint)imageHeight, 1),
                MipLevels = 1,
                ArrayLayers = 1,
                Samples = SampleCountFlags.SampleCount1,
                Tiling = imageTiling,
                Usage = imageUsage,
                InitialLayout = ImageLayout.Undefined,
                Flags = ImageCreateFlags.None,
                SharingMode = SharingMode.Exclusive,
                // PNext must be the External Memory Info
                PNext = &externalMemoryImageCreateInfo
            };

            var vk = vulkanDevice.Vk;
            var device = vulkanDevice.Device;


            // Images created by import always get this fixed name.
            var nameToSet = "SharedVulkanTexture";

            Image newImage;
            Log.LogAndCheckResult(vk.CreateImage(device, &imageCreateInfo, pAllocator: null, &newImage), _log, "CreateSharedVulkanTexture CreateImage");
            newImage.SetName(vulkanDevice, nameToSet);

            vkImage = newImage;


            // Select memory type index based on memory requirements
            // This prevents crashes when memory type is wrong

            MemoryRequirements memoryRequirements;

            // The dedicated path queries requirements through the version-2 call with
            // MemoryDedicatedRequirements chained on, but only the base MemoryRequirements is used
            // afterwards.
            if (isDedicatedMemoryOnly)
            {
                var memDedicatedRequirements = new MemoryDedicatedRequirements()
                {
                    SType = StructureType.MemoryDedicatedRequirements,
                };

                var memRequirements2 = new MemoryRequirements2()
                {
                    SType = StructureType.MemoryRequirements2,
                    PNext = &memDedicatedRequirements
                };

                var imageMemoryRequirementsInfo = new ImageMemoryRequirementsInfo2()
                {
                    SType = StructureType.ImageMemoryRequirementsInfo2,
                    Image = vkImage
                };

                vk.GetImageMemoryRequirements2(device, &imageMemoryRequirementsInfo, &memRequirements2);
                memoryRequirements = memRequirements2.MemoryRequirements;
            }
            else
            {
                vk.GetImageMemoryRequirements(device, vkImage, &memoryRequirements);
            }

            var memoryTypeBits = memoryRequirements.MemoryTypeBits;

            // For the two D3D11 texture handle types, the allowed memory types come from the
            // handle's own properties and replace the type bits from the image's requirements.
            if (handleType == ExternalMemoryHandleTypeFlags.D3D11Texture
                || handleType == ExternalMemoryHandleTypeFlags.D3D11TextureKmt)
            {
                MemoryWin32HandlePropertiesKHR memHandleProps = default;
                memHandleProps.SType = StructureType.MemoryWin32HandlePropertiesKhr;

                // This should be retrieved from instance, as it is instance-level extension.
                Log.LogAndCheckResult(VulkanInstance.Vk.GetMemoryWin32HandleProperties(vulkanDevice.Device, handleType, sharedHandle, &memHandleProps), _log, "GetMemoryWin32HandleProperties");
                memoryTypeBits = memHandleProps.MemoryTypeBits;
            }

            var desiredMemoryFlags = MemoryPropertyFlags.DeviceLocal;
            // Picks a type from the allowed bits that offers DeviceLocal, without requiring an
            // exact flag match; the index is then cast to uint for the allocate info.
            var memoryTypeIndex = vulkanDevice.PhysicalDeviceDetails.FindMemoryTypeIndex(typeFilter: memoryTypeBits, desiredMemoryFlags, requireExactMemoryType: false, throwExceptionWhenNotFound: true);

            // Allocate physical memory and bind
            var importMemoryInfo = new ImportMemoryWin32HandleInfoKHR()
            {
                SType = StructureType.ImportMemoryWin32HandleInfoKhr,
                HandleType = handleType,
                Handle = sharedHandle
            };

            // AllocationSize is the image's required size, taken from the requirements queried
            // above.
            var memoryAllocateInfo = new MemoryAllocateInfo()
            {
                SType = StructureType.MemoryAllocateInfo,
                MemoryTypeIndex = (uint)memoryTypeIndex,
                AllocationSize = memoryRequirements.Size, 
            };

            var dedicatedMemoryAllocateInfo = new MemoryDedicatedAllocateInfo()
            {
                SType = StructureType.MemoryDedicatedAllocateInfo,
            };

            // Dedicated imports get priority 1.0 and others 0.5; this structure is linked in only
            // when the memory-priority feature is enabled.
            var memoryPriorityAllocateInfo = new MemoryPriorityAllocateInfoEXT()
            {
                SType = StructureType.MemoryPriorityAllocateInfoExt,
                Priority = isDedicatedMemoryOnly ? 1f : 0.5f,
            };
    

            // The pNext chain runs from the allocate info to the priority info if that feature is
            // enabled, then to the import info, then to the dedicated info if requested. With both
            // options on it is MemoryAllocateInfo, then priority, then import, then dedicated.
            if (isDedicatedMemoryOnly)
            {
                dedicatedMemoryAllocateInfo.Image = vkImage;
                importMemoryInfo.PNext = &dedicatedMemoryAllocateInfo;
            }

            if (vulkanDevice.IsMemoryPrioritiesFeatureEnabled)
            {
                memoryPriorityAllocateInfo.PNext = &importMemoryInfo;
                memoryAllocateInfo.PNext = &memoryPriorityAllocateInfo;
            }
            else
            {
                memoryAllocateInfo.PNext = &importMemoryInfo;
            }
            

            Result importMemoryResult;
            // A null result means the allocation failed, in which case the image is destroyed and
            // false is returned.
            sharedGpuMemory = GpuMemory.TryAllocate(vulkanDevice, memoryAllocateInfo, desiredMemoryFlags, isImage: true, isDedicatedAllocation: true, memoryTypeBits: memoryTypeBits, "CreateVulkanTextureFromSharedHandle", out importMemoryResult); 
                 
            if (sharedGpuMemory == null)
            {
                vk.DestroyImage(device, vkImage, pAllocator: null);
                return false;
            }

            // The same variable now receives the bind result; the bind uses offset 0 and passes
            // isDedicatedMemoryOnly through.
            importMemoryResult = sharedGpuMemory.BindImageMemory(vkImage, memoryOffset: 0, isDedicatedMemoryOnly);
            if (importMemoryResult != Result.Success)
            {
                // Shared texture can be sampled from an external API,
                // but it is no longer referenced by the current Vulkan API, so we can destroy the image
                // In addition to deleting the current Vulkan image, the Vulkan memory is also allocated, so it also needs to be released
                vk.DestroyImage(device, vkImage, pAllocator: null);
                // Frees the raw device memory only when a handle exists.
                if (sharedGpuMemory.DeviceMemory.IsNotNull())
                    vk.FreeMemory(device, sharedGpuMemory.DeviceMemory, pAllocator: null);
               
                return false;
            }


            return true;
        }

        /// <summary>
        /// Exports allocated memory as a Win32 handle of the given type, OpaqueWin32 by default,
        /// through GetMemoryWin32Handle. The memory must have been allocated with that export
        /// handle type, as CreateSharedVulkanTexture does by passing its handleType to
        /// AllocateMemory.
        /// </summary>
        public static unsafe nint GetSharedWin32Handle(VulkanDevice vulkanDevice, DeviceMemory vkDeviceMemory, ExternalMemoryHandleTypeFlags handleType = ExternalMemoryHandleTypeFlags.OpaqueWin32)
        {
            var exportMemoryInfo = new MemoryGetWin32HandleInfoKHR()
            {
                SType = StructureType.MemoryGetWin32HandleInfoKhr,
                HandleType = handleType, // only this type is supported for user32.dll and windows processes
                Memory = vkDeviceMemory
            };

            nint sharedHandle;
            Log.LogAndCheckResult(VulkanInstance.Vk.GetMemoryWin32Handle(vulkanDevice.Device, &exportMemoryInfo, &sharedHandle), _log, "GetMemoryWin32Handle");

            return sharedHandle;
        }

        /// <summary>
        /// Exports a semaphore as an OpaqueWin32 handle, the only type this method requests, so
        /// another API or process can wait on or signal the same semaphore.
        /// </summary>
        public static unsafe nint GetSharedWin32Handle(VulkanDevice vulkanDevice, Semaphore semaphore)
        {
            var getWin32HandleInfo = new SemaphoreGetWin32HandleInfoKHR()
            {
                SType = StructureType.SemaphoreGetWin32HandleInfoKhr,
                Semaphore = semaphore,
                HandleType = ExternalSemaphoreHandleTypeFlags.OpaqueWin32// only this type is supported for user32.dll and windows processes
            };

            nint sharedHandle;
            Log.LogAndCheckResult(VulkanInstance.Vk.GetSemaphoreWin32Handle(vulkanDevice.Device, &getWin32HandleInfo, &sharedHandle), _log, "GetSemaphoreWin32Handle");
            return sharedHandle;
        }
        
        /// <summary>
        /// Exports memory as an OpaqueFd file descriptor, the POSIX counterpart of the Win32
        /// export; the driver writes the value through the pointer.
        /// </summary>
        public static unsafe int GetSharedFd(VulkanDevice vulkanDevice, DeviceMemory vkDeviceMemory)
        {
            var exportMemoryInfo = new MemoryGetFdInfoKHR()
            {
                SType = StructureType.MemoryGetFdInfoKhr,
                HandleType = ExternalMemoryHandleTypeFlags.OpaqueFd,
                Memory = vkDeviceMemory
            };

            int sharedHandle;
            Log.LogAndCheckResult(VulkanInstance.Vk.GetMemoryFd(vulkanDevice.Device, &exportMemoryInfo, &sharedHandle), _log, "GetMemoryWin32Handle");
            return sharedHandle;
        }

        /// <summary>
        /// Exports a semaphore as an OpaqueFd file descriptor, the only type this method requests.
        /// </summary>
        public static unsafe int GetSharedFd(VulkanDevice vulkanDevice, Semaphore semaphore)
        {
            var getWin32HandleInfo = new SemaphoreGetFdInfoKHR()
            {
                SType = StructureType.SemaphoreGetFdInfoKhr,
                Semaphore = semaphore,
                HandleType = ExternalSemaphoreHandleTypeFlags.OpaqueFd,
            };

            int sharedHandle;
            Log.LogAndCheckResult(VulkanInstance.Vk.GetSemaphoreFd(vulkanDevice.Device, &getWin32HandleInfo, &sharedHandle), _log, "GetSemaphoreWin32Handle");
            return sharedHandle;
        }
    }
}
