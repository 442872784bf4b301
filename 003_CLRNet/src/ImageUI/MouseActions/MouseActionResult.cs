/*
 * Flags a mouse handler sets to ask for a redraw or to control image moving.
 */
namespace ImageUI.MouseActions
{
    public class MouseActionResult
    {
        public bool DoRedraw { get; set; }
        public bool DoSupressImageMove { get; set; }
    }
}
