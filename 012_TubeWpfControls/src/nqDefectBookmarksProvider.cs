using System;
using System.Collections.Generic;
using System.Windows;

namespace TubeWpfControls {
	/// <summary>
	/// Provider de bookmarks défauts /références.
	/// </summary>
	public class nqDefectBookmarksProvider {
		/// <summary>
		/// Singleton.
		/// </summary>
		public static readonly nqDefectBookmarksProvider Instance = new nqDefectBookmarksProvider();
		protected internal readonly List<double> RedCollection = new List<double>(20000);
		protected internal readonly List<double> BlueCollection = new List<double>(200);

		/// <summary>
		/// The list is never empty, because the inspection methods read the last item. Clear
		/// therefore re-adds the open range starting at 0.
		/// </summary>
		protected internal readonly List<OffOn> OffOnCollection =
			new List<OffOn>(200) {
					new OffOn() { Off = 0.0, On = double.MaxValue}
				};
		private IWpfRollMapControlState controlState;

		/// <summary>
		/// Verrou de la liste des graphes.
		/// </summary>
		private readonly object presentersLock = new object();
		public object defectBookmarksLock = new object();
		public object referenceBookmarksLock = new object();
		public object offOnBookmarksLock = new object();
		private List<nqIDefectBookmarksPresenter> presenters = new List<nqIDefectBookmarksPresenter>();
		/// <summary>
		/// Only compared with the next position, so only an immediate repeat is filtered out.
		/// </summary>
		private double lastBookmarkPosition = Double.MinValue;
		private bool reverseDirection = false;

		/// <summary>
		/// Constructeur protected.
		/// </summary>
		protected nqDefectBookmarksProvider() {
		}

		public IWpfRollMapControlState ControlState {
			get { return controlState; }
		}

		public void SetControlState(IWpfRollMapControlState state) {
			this.controlState = state;
		}
		/// <summary>
		/// Enregistre un graphe.
		/// </summary>
		/// <param name="presenter">graphe à enregistrer.</param>
		protected internal void RegisterPresenter(nqIDefectBookmarksPresenter presenter) {
			lock (presentersLock) {
				// Duplicates are ignored, so each presenter is notified once per update.
				if (!presenters.Contains(presenter))
					presenters.Add(presenter);
			}
		}
		/// <summary>
		/// Desenregistre un graphe.
		/// </summary>
		/// <param name="presenter">graphe à désenregistrer.</param>
		protected internal void UnregisterPresenter(nqIDefectBookmarksPresenter presenter) {
			lock (presentersLock) {
				if (presenters.Contains(presenter))
					presenters.Remove(presenter);
			}
		}

		protected internal void NotifyAllPresentersToUpdate() {
			lock (presentersLock) {
				foreach (var presenter in presenters) {
					// Runs with presentersLock held. A presenter that registers or unregisters
					// from inside NotifyUpdate modifies the list during enumeration and makes
					// foreach throw.
					presenter.NotifyUpdate(reverseDirection);
				}
			}
		}

		protected internal bool ReverseDirection {
			get { return reverseDirection; }
			set {
				// Presenters are redrawn only on a real change of direction, not on every
				// assignment.
				if (value != reverseDirection) {
					reverseDirection = value;
					NotifyAllPresentersToUpdate();
				}
			}
		}
		/// <summary>
		/// Ajoute les informations de défaut 
		/// pour la mise à jour des graphes.
		/// </summary>
		/// <param name="defectBookmarkPosition"> position du bookmark à ajouter.</param>
		public void AddNewDefectBookmark(double defectBookmarkPosition) {
			// Only consecutive identical positions are skipped. A position seen earlier but not
			// last is added again.
			if (lastBookmarkPosition != defectBookmarkPosition) {
				lock (defectBookmarksLock) {
					RedCollection.Add(defectBookmarkPosition);
				}
				lastBookmarkPosition = defectBookmarkPosition;
				NotifyAllPresentersToUpdate();
			}
		}

		/// <summary>
		/// Ajoute les informations de référence
		/// pour la mise à jour des bookmarks.
		/// </summary>
		/// <param name="referenceBookmarkPosition"> position du bookmark à ajouter.</param>
		public void AddNewReferenceBookmark(double referenceBookmarkPosition) {
			lock (referenceBookmarksLock) {
				BlueCollection.Add(referenceBookmarkPosition);
			}
			NotifyAllPresentersToUpdate();
		}

		/// <summary>
		/// Ajoute les informations d'OFF de l'inspection
		/// pour la mise à jour des bookmarks.
		/// </summary>
		/// <param name="offBookmarkPosition"> position du bookmark à ajouter.</param>
		public void AddNewInspectionOffBookmark(double offBookmarkPosition) {
			lock (offOnBookmarksLock) {
				// Past the last On, a new open range starts at the off position. Otherwise the
				// last range is closed one unit before it. Example: open {0, MaxValue} and off 50
				// gives On 49. Then {0, 49} and off 80 adds {80, MaxValue}.
				var last = OffOnCollection[OffOnCollection.Count - 1];
				if (offBookmarkPosition > last.On)
					OffOnCollection.Add(new OffOn() { Off = offBookmarkPosition, On = double.MaxValue });
				else
					last.On = offBookmarkPosition - 1.0;
			}
			NotifyAllPresentersToUpdate();
		}

		/// <summary>
		/// Ajoute les informations d'une nvelle zone de bookmarks.
		/// </summary>
		public void NewBookmarksRange() {
			NotifyAllPresentersToUpdate();
		}

		/// <summary>
		/// Ajoute les informations d'ON de l'inspection
		/// pour la mise à jour des bookmarks.
		/// </summary>
		/// <param name="onBookmarkPosition">position du bookmark à ajouter.</param>
		public void AddNewInspectionOnBookmark(double onBookmarkPosition) {
			// Overwrites On of the last range. This relies on the list never being empty, which
			// the initializer and Clear ensure.
			OffOnCollection[OffOnCollection.Count - 1].On = onBookmarkPosition;
			NotifyAllPresentersToUpdate();
		}

		/// <summary>
		/// Efface les données restituées Rouge Bleu OffOn
		/// </summary>
		public void Clear() {
			// Each list is cleared under its own lock, the same lock its add method takes, so an
			// add cannot interleave with the clear of that list.
			lock(defectBookmarksLock) RedCollection.Clear();
			lock(referenceBookmarksLock) BlueCollection.Clear();
			lock(offOnBookmarksLock) {
				OffOnCollection.Clear();
				// Restores the single open range so the inspection methods still find a last
				// entry.
				OffOnCollection.Add(new OffOn() { Off = 0.0, On = double.MaxValue });
			}
			NotifyAllPresentersToUpdate();
		}
	}
}
