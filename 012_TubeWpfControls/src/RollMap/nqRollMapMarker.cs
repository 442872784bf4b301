/*
 * Marker with a distance, a colour and a line width that keeps a frozen WPF pen built from the
 * colour and width. It raises a parameterless PropertyChanged event whenever one of those three
 * properties is set to a value different from its current one.
 */
using System.ComponentModel;
using System.Windows.Media;


namespace TubeWpfControls.RollMap
{
    public class nqRollMapMarker : IWpfRollMapPropertyChanged
    {
        public event System.Action PropertyChanged;

        private double mDistance;
        private double mWidth = 0.5;
        private Color mColor;
        /// <summary>
        /// Rebuilt only by the Color and Width setters, so it stays null until one of them first
        /// receives a differing value.
        /// </summary>
        protected internal Pen Pen;

        public double Distance
        {
            get { return mDistance; }
            set { if (value != mDistance)
                {
                    mDistance = value;
                    _firePropertyChangedEvent();
                } 
            }
        }

        public System.Windows.Media.Color Color
        {
            get { return mColor; }
            set {
                if (value != mColor)
                {
                    mColor = value;
                    _createPen();
                    _firePropertyChangedEvent();
                }
            }
        }

        [DefaultValue(0.5)]
        public double Width
        {
            get { return mWidth; }
            set {
                if (value != mWidth)
                {
                    mWidth = value;
                    _createPen();
                    _firePropertyChangedEvent();
                }
            }
        }

        protected void _createPen()
        {
            Pen = new System.Windows.Media.Pen(new SolidColorBrush(mColor), mWidth);
            // A frozen pen cannot be modified, which lets WPF skip change tracking for it when
            // rendering.
            Pen.Freeze();
        }

        protected void _firePropertyChangedEvent()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged();
            }
        }
    }
}
