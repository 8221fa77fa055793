using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.RenderingSteps;
using Telrabex.SharpEngine.Vulkan;
using System.Numerics;

namespace Telrabex.SharpEngine;

public partial class SceneView : SceneComponent, IDisposable
{
    private sealed partial class ProjectionRequest
    {
        internal void ProjectToViewport(int index)
        {
            // Transform the 3D point from the object's local coordinate system to world space.
            Vector3 transformedPosition = Vector3.Transform(Owner.corners[index], WorldMatrix);

            // Transform the point to view and clip space.
            Vector4 clip = Vector4.Transform(new Vector4(transformedPosition, 1), Owner.viewProjection);

            // When w is less than or equal to zero, the point is behind the camera.
            if (clip.W > 0 || Owner.includeBehindCamera)
            {
                Owner.screenPoints[index] = new Vector2(
                    clip.X / (clip.W * Owner.scaleX),
                    clip.Y / (clip.W * Owner.scaleY)
                );
                return;
            }

            // mark as behind camera
            Owner.screenPoints[index] = new Vector2(float.NaN, float.NaN);
        }

        internal void ProjectToClip(int index)
        {
            // Transform the 3D point from the object's local coordinate system to world space.
            Vector3 transformedPosition = Vector3.Transform(Owner.corners[index], WorldMatrix);

            // Transform the point to view and clip space.
            Vector4 clip = Vector4.Transform(new Vector4(transformedPosition, 1), Owner.viewProjection);

            // When w is less than or equal to zero, the point is behind the camera.
            if (clip.W > 0 || Owner.includeBehindCamera)
            {
                Owner.screenPoints[index] = new Vector2(
                    clip.X / clip.W,
                    clip.Y / clip.W
                );
                return;
            }

            // mark as behind camera
            Owner.screenPoints[index] = new Vector2(float.NaN, float.NaN);
        }
    }

    private sealed class BufferImageReader
    {
        public StandardBitmapFormats BitmapFormat;
        public SceneView Scene;
        public RawImageData? ImageData;

        internal void ReadBuffer(GpuBuffer gpuBuffer, int width, int height)
        {
            int rowPitch = width * 4;
            int imageSize = rowPitch * height;

            if (BitmapFormat == StandardBitmapFormats.Undefined)
                BitmapFormat = Scene.Format;

            var format = VulkanDevice.GetVulkanFormat(BitmapFormat);

            ImageData = RawImageData.CreateOrResize(ImageData, width, height, rowPitch, format);
            ImageData.HasTransparentPixels = Scene.BackgroundColor.Alpha < 1;

            if (gpuBuffer != null && imageSize > 0)
            {
                gpuBuffer.ReadFromBuffer(ImageData.Data, imageSize);
            }
        }
    }

    private sealed class GpuImageCaptureState
    {
        public RawImageData? ImageData;
        public SceneView Scene;

        internal void CopyImage(GpuImage gpuImage)
        {
            if (gpuImage.Image.IsNull())
                return;

            var gpuImageLayout = gpuImage.GetImageLayout();

            int rowPitch = (int)gpuImageLayout.RowPitch;
            int offset = (int)gpuImageLayout.Offset;
            int memorySize = (int) gpuImage.MemorySize - offset;

            ImageData = RawImageData.CreateOrResize(ImageData, gpuImage.Width, gpuImage.Height, rowPitch, gpuImage.ImageCreateInfo.Format);
            ImageData.HasTransparentPixels = Scene.BackgroundColor.Alpha < 1;

            gpuImage.CopyDataFromImage(ImageData.Data, offset, memorySize);
        }
    }

    private static class RenderingStepCallbacks
    {
        public static Action<RenderingStep, object>? StepCallback;
    }
}
