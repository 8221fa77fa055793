/*
 * Records which queue families were found for graphics, transfer and presentation. The constructor
 * takes signed indices, and a negative index means that family is absent.
 */
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

public class QueueFamilyIndicesInfo
{
    private readonly int            _graphicsQueuesCount;
    private readonly uint           _graphicsFamily;
    private readonly int            _transferQueuesCount;
    private readonly uint           _transferFamily;
    private readonly bool           _hasPresentFamily;
    private readonly uint           _presentFamily;

    /// <summary>
    /// Availability is derived from the queue count. A valid family can have index 0, so check
    /// HasGraphicsFamily before trusting GraphicsFamily.
    /// </summary>
    public bool HasGraphicsFamily => GraphicsQueuesCount > 0;
    public int GraphicsQueuesCount => _graphicsQueuesCount;
    public uint GraphicsFamily => _graphicsFamily;

    public bool HasTransferFamily => TransferQueuesCount > 0;
    public int TransferQueuesCount => _transferQueuesCount;
    public uint TransferFamily => _transferFamily;

    public bool HasPresentFamily => _hasPresentFamily;
    public uint PresentFamily => _presentFamily;

    public QueueFamilyIndicesInfo(int graphicsFamily, int graphicsQueuesCount, int transferFamily, int transferQueuesCount, int presentFamily)
    {
        // A negative index stores family 0 and count 0, so HasGraphicsFamily reports false. A
        // non-negative index passed with a count of 0 also reports no family.
        if (graphicsFamily >= 0)
        {
            _graphicsFamily = (uint)graphicsFamily;
            _graphicsQueuesCount = graphicsQueuesCount;
        }
        else
        {
            _graphicsFamily = 0;
            _graphicsQueuesCount = 0;
        }

        if (transferFamily >= 0)
        {
            _transferFamily = (uint)transferFamily;
            _transferQueuesCount = transferQueuesCount;
        }
        else
        {
            _transferFamily = 0;
            _transferQueuesCount = 0;
        }

        // The present family has no queue count, so a separate flag records whether it exists. For
        // example, -1 gives HasPresentFamily false and PresentFamily 0.
        if (presentFamily >= 0)
        {
            _presentFamily = (uint)presentFamily;
            _hasPresentFamily = true;
        }
        else
        {
            _presentFamily = 0;
            _hasPresentFamily = false;
        }
    }
}
