namespace TubeWpfControls
{
    /// <summary>
    /// Plage d'inspection délimitée par des positions (double).
    /// </summary>
    public class OffOn
    {
        /// <summary>
        /// On stays double.MaxValue while the range is still open; the provider always creates new
        /// ranges this way.
        /// </summary>
        public double Off;
        public double On;
    }
}
