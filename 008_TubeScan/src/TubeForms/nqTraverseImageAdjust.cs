using System;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Edits the zoom area of the traversing-camera viewer and reports each change.
    /// </summary>
    public class nqTraverseImageAdjust : nqPropertyPagesWindow
    {
        public Action OnZoomChangedAction;

        public nqTraverseImageAdjust() : base("Traversing Camera Image")
        {
            AddPage("Zoom area", () => GD.SystemSettings.TraversingCameraConfiguration.ViewWindow).PropertyValueChanged += (sender, e) => OnZoomChangedAction?.Invoke();
        }
    }
}
