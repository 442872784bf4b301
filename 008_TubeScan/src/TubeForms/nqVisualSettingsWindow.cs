using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// Edits the live-image sharpening and the roll-map appearance.
    /// </summary>
    public class nqVisualSettingsWindow : nqPropertyPagesWindow
    {
        public nqVisualSettingsWindow() : base("Visual Settings")
        {
            AddPage("Sharpen", () => GD.Settings.SharpenVisualSetting);
            AddPage("Roll map", () => GD.SystemSettings.RollmapConfiguration).PropertyValueChanged += (sender, e) => GD.SystemProvider.RaiseChangeRollMapAppearanceEvent();
        }
    }
}
