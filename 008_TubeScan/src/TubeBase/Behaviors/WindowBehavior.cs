namespace TubeBase.Behaviors
{
    /// <summary>
    /// Base of the window behaviours of the WPF windows; DefectWindowWPF derives a class from it
    /// so that this part is loaded with the window.
    /// </summary>
    public class WindowBehavior
    {
    }
}
