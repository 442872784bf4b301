using System.Drawing;

namespace TubeContracts.Configuration
{
    /// <summary>What ImageUI's traversing-camera drawing context reads of the configuration (implemented by TubeScan.TraversingCameraConfiguration).</summary>
    public interface ITraversingCameraConfiguration
    {
        Rectangle TraversingCameraRegistrationArea { get; }
        int StripeCameraRepeatHeightRounded { get; }
        Size TraversingCameraImageSize { get; }
        bool SwapXPosition { get; }
        bool SwapYPosition { get; }
        int NumberOfRepeats { get; }
        byte ProcessingAreaAlpha { get; }
    }
}
