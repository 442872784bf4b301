/*
 * Wraps a list of roll-map markers and exposes it through the generic and non-generic list
 * interfaces plus a public Count, Add and indexer. Adding or inserting a marker subscribes the
 * collection to that marker's PropertyChanged, while removing or clearing unsubscribes it. The
 * collection raises its own PropertyChanged after adds, inserts, removals and clears, and also
 * whenever a subscribed marker reports a change. A listener on the collection therefore hears
 * about both membership and marker edits through a single event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Markup;

namespace TubeWpfControls.RollMap
{
    [ContentProperty("Markers")]
    public class nqRollMapMarkerCollection : IList<nqRollMapMarker>, IList, IWpfRollMapPropertyChanged
    {
        /// <summary>
        /// Public backing list; adding or removing markers directly on it bypasses subscription and
        /// raises no notification.
        /// </summary>
        public List<nqRollMapMarker> Markers;

        /// <summary>
        /// Attached to markers as they are added or inserted; turns a single marker's change into a
        /// change of the whole collection.
        /// </summary>
        private void item_PropertyChanged()
        {
            _firePropertyChanged();
        }

        public event System.Action PropertyChanged;
        /// <summary>
        /// The null check means raising with no listener attached does nothing instead of throwing.
        /// </summary>
        protected void _firePropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged();
            }
        }

        public nqRollMapMarkerCollection()
        {
            Markers = new List<nqRollMapMarker>();
        }

        public nqRollMapMarkerCollection(int capacity)
        {
            Markers = new List<nqRollMapMarker>(capacity);
        }

        #region IList implementation

        /// <summary>
        /// The cast throws InvalidCastException for anything that is not a marker. The return value
        /// is the new index, e.g. 3 when three markers were already present.
        /// </summary>
        int IList.Add(object value)
        {
            nqRollMapMarker m = (nqRollMapMarker)value;


            Markers.Add(m);
            // Removing before adding keeps a marker that is already attached from being subscribed
            // twice, so one marker change produces only one collection notification.
            m.PropertyChanged -= item_PropertyChanged;
            m.PropertyChanged += item_PropertyChanged;

            //Calls event property changed
            _firePropertyChanged();

            return Markers.Count - 1;
        }
        /// <summary>
        /// Every marker is unsubscribed before the list is emptied, so removed markers no longer
        /// raise collection events.
        /// </summary>
        void IList.Clear()
        {
            foreach (nqRollMapMarker m in Markers)
            {
                m.PropertyChanged -= item_PropertyChanged;
            }
            Markers.Clear();
            _firePropertyChanged();
        }
        bool IList.Contains(object value) { return Markers.Contains((nqRollMapMarker)value); }
        int IList.IndexOf(object value) { return Markers.IndexOf((nqRollMapMarker)value); }
        void IList.Insert(int index, object value)
        {
            nqRollMapMarker m = (nqRollMapMarker)value;
            m.PropertyChanged -= item_PropertyChanged;
            m.PropertyChanged += item_PropertyChanged;

            Markers.Insert(index, (nqRollMapMarker)value);
            _firePropertyChanged();
        }
        bool IList.IsFixedSize
        {
            get { return false; }
        }
        bool IList.IsReadOnly
        {
            get { return false; }
        }
        /// <summary>
        /// Unsubscribes and raises the event even when the value was not in the list.
        /// </summary>
        void IList.Remove(object value) { ((nqRollMapMarker)value).PropertyChanged -= item_PropertyChanged; Markers.Remove((nqRollMapMarker)value); _firePropertyChanged(); }
            
        /// <summary>
        /// An out-of-range index throws on the first read, before any subscription, list change or
        /// notification.
        /// </summary>
        void IList.RemoveAt(int index) { Markers[index].PropertyChanged -= item_PropertyChanged; Markers.RemoveAt(index); _firePropertyChanged(); }
        object IList.this[int index]
        {
            get { return Markers[index]; }
            set { Markers[index] = (nqRollMapMarker)value; }
        }

        #endregion

        #region ICollection implementation

        void ICollection.CopyTo(Array array, int index) { ((ICollection)Markers).CopyTo(array, index); }
        int ICollection.Count { get { return Markers.Count; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return null; } }

        #endregion

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator() { return Markers.GetEnumerator(); }

        #endregion

        #region IList<nqRollMapMarker> implementation

        int IList<nqRollMapMarker>.IndexOf(nqRollMapMarker item) { return Markers.IndexOf(item); }
        /// <summary>
        /// Subscribes before inserting, so an invalid index leaves the marker subscribed even
        /// though it was never inserted.
        /// </summary>
        void IList<nqRollMapMarker>.Insert(int index, nqRollMapMarker item)
        {
            item.PropertyChanged -= item_PropertyChanged;
            item.PropertyChanged += item_PropertyChanged;
            Markers.Insert(index, item); _firePropertyChanged();
        }
        void IList<nqRollMapMarker>.RemoveAt(int index) { Markers[index].PropertyChanged -= item_PropertyChanged; Markers.RemoveAt(index); _firePropertyChanged(); }
        nqRollMapMarker IList<nqRollMapMarker>.this[int index]
        {
            get { return Markers[index]; }
            set { Markers[index] = value; }
        }

        #endregion

        #region ICollection<nqRollMapMarker> Members

        void ICollection<nqRollMapMarker>.Add(nqRollMapMarker item) { Markers.Add(item); item.PropertyChanged += item_PropertyChanged; _firePropertyChanged(); }
        void ICollection<nqRollMapMarker>.Clear()
        {
            foreach (nqRollMapMarker m in Markers)
            {
                m.PropertyChanged -= item_PropertyChanged;
            }
            Markers.Clear();
            _firePropertyChanged();
        }
        bool ICollection<nqRollMapMarker>.Contains(nqRollMapMarker item) { return Markers.Contains(item); }
        void ICollection<nqRollMapMarker>.CopyTo(nqRollMapMarker[] array, int arrayIndex) { Markers.CopyTo(array, arrayIndex); }
        int ICollection<nqRollMapMarker>.Count { get { return Markers.Count; } }
        bool ICollection<nqRollMapMarker>.IsReadOnly { get { return false; } }
        /// <summary>
        /// Returns whether the marker was present; the event fires in either case.
        /// </summary>
        bool ICollection<nqRollMapMarker>.Remove(nqRollMapMarker item)
        {
            item.PropertyChanged -= item_PropertyChanged;
            bool removed = Markers.Remove(item); _firePropertyChanged(); return removed;
        }

        #endregion

        #region IEnumerable<nqRollMapMarker> Members

        IEnumerator<nqRollMapMarker> IEnumerable<nqRollMapMarker>.GetEnumerator()
        {
            return Markers.GetEnumerator();
        }
        #endregion

        #region Public members
        /// <summary>
        /// Public members let callers use Count, Add and the indexer without casting to one of the
        /// interfaces.
        /// </summary>
        public int Count { get { return Markers.Count; } }

        public void Add(nqRollMapMarker item)
        {
            Markers.Add(item);
            item.PropertyChanged += item_PropertyChanged;
            _firePropertyChanged();
        }

        public nqRollMapMarker this[int index]
        {
            get { return Markers[index]; }
            // Moves the subscription from the outgoing marker to the incoming one before
            // notifying. An out-of-range index throws before anything changes.
            set { Markers[index].PropertyChanged -= item_PropertyChanged; Markers[index] = value; value.PropertyChanged += item_PropertyChanged; _firePropertyChanged(); }
        }
        #endregion
    }
}
