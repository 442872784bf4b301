using System.Windows.Forms;

namespace TubeControls
{
    /// <summary>
    /// A button that shows an integer value (the defect counter of a lane).
    /// </summary>
    public class nqIntButton : Button
    {
        private int value;

        public int Value
        {
            get { return value; }
            set
            {
                this.value = value;
                Text = value.ToString();
            }
        }
    }
}
