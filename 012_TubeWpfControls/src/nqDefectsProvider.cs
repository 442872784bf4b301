using System;
using System.Collections.Generic;
using TubeLog;
using System.Windows;
using TubeWpfControls.RollMap;

namespace TubeWpfControls {
	/// <summary>
	/// Fournit un ensemble de  données suseptibles d'être traité par WpfGraphPresenter.
	/// </summary>
	public class nqDefectsProvider {
		/// <summary>
		/// Singleton.
		/// </summary>
        public static readonly nqDefectsProvider Instance = new nqDefectsProvider();
		protected double mPosition;
		private bool reverseDirection = false;
		/// <summary>
		/// Nombre max de défauts par lane avant l'allocation d'étendue mémoire additionnelle.
		/// </summary>
		public const int InitialLaneCapacity = 10 * 1000;

		/// <summary>
		/// Nombre max de défauts de tronçons avant l'allocation d'étendue mémoire additionnelle.
		/// </summary>
		public const int InitialTrackCapacity = 10 * 1000;

		/// <summary>
		/// Numéro du lane du dernier défaut ajouté.
		/// </summary>
		public int _lastLaneNumber;

		/// <summary>
		/// Position du dernier défaut ajouté.
		/// </summary>
		public double _lastDefectPosition;

		/// <summary>
		/// Index du dernier défaut ajouté.
		/// </summary>
		public int _lastStorageIndex;

		/// <summary>
		/// Liste de défauts pour les lanes.
		/// </summary>
		public List<nqLaneError>[] Defects = new[] {new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity),
			 new List<nqLaneError>(InitialLaneCapacity)};

		/// <summary>
		/// Liste de défauts de tronçons
		/// </summary>
		public List<nqLaneError>[] TrackEvents = new[] {new List<nqLaneError>(InitialTrackCapacity),
								   new List<nqLaneError>(InitialTrackCapacity),
								   new List<nqLaneError>(InitialTrackCapacity),
								   new List<nqLaneError>(InitialTrackCapacity)
		};

		private int nextMaxCounter;
		private bool isActivated = true;

		// gere la liste des widgets consommateurs de la donnée.
		private readonly object presentersLock = new object();
		public object defectBookmarksLock = new object();
		public object referenceBookmarksLock = new object();
		public object offOnBookmarksLock = new object();
		private List<nqIDefectsPresenter> presenters = new List<nqIDefectsPresenter>();
		/// <summary>
		/// Step added by the one-argument IncrementCurrentPositionAndMaximum.
		/// </summary>
		private long Add = 1L;
		/// <summary>
		/// Constructeur protected.
		/// </summary>
		protected nqDefectsProvider()
			: base() {
			// The -1 sentinels mean nothing has been inserted yet. The default zeros would look
			// like lane 0 at position 0.
			ResetLastUsedIndicies();
		}



		/// <summary>
		/// Position courante de 1er ordre.
		/// </summary>
		public double Position {
			get {
				return mPosition;
			}
			set {
				if (value != this.mPosition) {
					this.mPosition = value;
				}
			}
		}

		/// <summary>
		/// Position Max.
		/// </summary>
		protected internal double Maximum { get; set; }

		/// <summary>
		/// Position Min.
		/// </summary>
		protected internal double Minimum { get; set; }

		/// <summary>
		/// Enregistre un graphe.
		/// </summary>
		/// <param name="presenter">graphe à enregistrer.</param>
		protected internal void RegisterPresenter(nqIDefectsPresenter presenter) {
			lock (presentersLock) {
				// Duplicates are ignored, so each presenter gets one notification per change.
				if (!presenters.Contains(presenter))
					presenters.Add(presenter);
			}
		}
		/// <summary>
		/// Desenregistre un graphe.
		/// </summary>
		/// <param name="presenter">graphe à désenregistrer.</param>
		protected internal void UnregisterPresenter(nqIDefectsPresenter presenter) {
			lock (presentersLock) {
				if (presenters.Contains(presenter))
					presenters.Remove(presenter);
			}
		}

		/// <summary>
		/// Runs with presentersLock held. Registering or unregistering from inside NotifyUpdate
		/// would modify the list during enumeration and throw.
		/// </summary>
		protected internal void NotifyAllPresentersToUpdate(NotifyAction aNotifyAction) {
			lock (presentersLock) {
				foreach (var presenter in presenters) {
					presenter.NotifyUpdate(aNotifyAction);
				}
			}
		}
		/// <summary>
		/// Incrémente la position courante.
		/// </summary>
		/// <param name="invalidateVisual"> vrai pour notifier les consommateurs.</param>
		public void IncrementCurrentPositionAndMaximum(bool invalidateVisual) {
			// The cast drops the fractional part before adding. Example: Maximum 10.7 becomes 11
			// and Position 3.9 becomes 4. Maximum is updated before Position.
			Maximum = (long) Maximum + Add;
			Position = (long)Position + Add;
			if (invalidateVisual)
				NotifyAllPresentersToUpdate(NotifyAction.UpdateMaximum);
		}

		/// <summary>
		/// Incrémente la position courante.
		/// </summary>
		/// <param name="invalidateVisual"> vrai pour notifier les consommateurs.</param>
		/// <param name="increment"> nombre de positions ajoutées.</param>
		public void IncrementCurrentPositionAndMaximum(bool invalidateVisual, long increment) {
			// Same truncation as above, with a caller-chosen step. A negative increment moves both
			// values back.
			Maximum = (long)Maximum + increment;
			Position = (long)Position + increment;
			if (invalidateVisual)
				NotifyAllPresentersToUpdate(NotifyAction.UpdateMaximum);
		}

		/// <summary>
		/// On ajoute un défaut aux bookmarks et au lane passé ne paramètre.
		/// </summary>
		/// <param name="lane">lane sur lequel stocker le défaut</param>
		public void AddCurrentDefect(int lane) {
			// The bookmark is added first. AddNewDefectBookmark skips a position equal to the
			// previous one, so two defects at one position give two lane entries but one red
			// bookmark.
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(Position);
			Defects[lane].Add(new nqLaneError{DefectPosition = this.Position});
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}
		/// <summary>
		/// On ajoute un événement tronçon aux bookmarks et au lane passé ne paramètre.
		/// </summary>
		/// <param name="track">tronçon sur lequel stocker l'événement</param>
		public void AddCurrentTrackEevnt(int track) {
			// track must be 0 to 3, since TrackEvents holds four lists.
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(Position);
			TrackEvents[track].Add(new nqLaneError { DefectPosition = this.Position});
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		/// On ajoute un défaut avec index à la position 
		/// et aux bookmarks et au lane passé ne paramètre.
		/// </summary>
		/// <param name="lane">lane sur lequel stocker le défaut</param>
		/// <param name="index">index associé</param>
		public void AddCurrentDefect(int lane, int index) {
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(Position);
			Defects[lane].Add(new nqLaneError { DefectPosition = Position, StorageIndex = index });
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		/// On ajoute un événement tronçon avec index à la position 
		/// et aux bookmarks et au tronçon passé en paramètre.
		/// </summary>
		/// <param name="track">tronçon sur lequel stocker l'événement</param>
		/// <param name="index">index associé</param>
		public void AddCurrentTrackEvent(int track, int index) {
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(Position);
			TrackEvents[track].Add(new nqLaneError{ DefectPosition = Position, StorageIndex = index});
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}
		/// <summary>
		/// Ajout d'un défaut à la position et dans les bookmarks.
		/// </summary>
		/// <param name="lane">lane sur lequel stocker le défaut</param>
		/// <param name="position"> position du défaut</param>
		public void AddDefect(int lane, int position) {
			// Here presenters are notified before the bookmark is added, the reverse order of
			// AddCurrentDefect.
			Defects[lane].Add(new nqLaneError { DefectPosition = position });
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(position);
		}
		/// <summary>
		/// Ajout d'un'événement tronçon à la position et dans les bookmarks.
		/// </summary>
		/// <param name="track">tronçon sur lequel stocker l'événement</param>
		/// <param name="position"> position du défaut</param>
		public void AddTrackEvent(int track, int position) {
			TrackEvents[track].Add(new nqLaneError { DefectPosition = position });
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			nqDefectBookmarksProvider.Instance.AddNewDefectBookmark(position);
		}

		/// <summary>
		/// Effectue le reset du dernier accès.
		/// </summary>
		private void ResetLastUsedIndicies() {
			// -1 everywhere means no last insertion. This is set at construction and by Clear.
			_lastLaneNumber = -1;
			_lastDefectPosition = -1.0;
			_lastStorageIndex = -1;
		}

		/// <summary>
		/// Stocke les informations associées à la dernière insertion.
		/// </summary>
		/// <param name="laneNumber">N° du lane</param>
		/// <param name="defectPosition">Position du défaut</param>
		/// <param name="storageIndex">index</param>
		public void StoreLastPosition(int laneNumber, double defectPosition, int storageIndex) {
			_lastLaneNumber = laneNumber;
			_lastDefectPosition = defectPosition;
			_lastStorageIndex = storageIndex;
		}
		/// <summary>
		/// Remplacement de <see cref="IncrementCurrentPositionAndMaximum(bool)"/> pour être appelé chaque seconde.
		/// </summary>
		/// <param name="invalidateVisual"><see cref="IncrementCurrentPositionAndMaximum(bool)"/>.</param>
		public void rmwNextMax(bool invalidateVisual) {
			// Position and Maximum advance on every call, but presenters are notified on at most
			// one call in five: counter 0, when activated and when asked.
			Instance.IncrementCurrentPositionAndMaximum(isActivated && nextMaxCounter == 0 && invalidateVisual);
			// Bookmark presenters are notified on every call, unlike the defect presenters above.
			nqDefectBookmarksProvider.Instance.NewBookmarksRange();
			nextMaxCounter++;
			// Cycles the counter through 0 to 4.
			if (nextMaxCounter == 5) {
				nextMaxCounter = 0;
			}
		}

		/// <summary>
		/// Not throttled: presenters are notified on every call where invalidateVisual is true.
		/// </summary>
		public void rmwNextMax(bool invalidateVisual, long increment) {
			IncrementCurrentPositionAndMaximum(invalidateVisual, increment);
			nqDefectBookmarksProvider.Instance.NewBookmarksRange();
		}

		/// <summary>
		/// Ajoute un bookmark de référence à la position courante.
		/// </summary>
		/// <param name="laneNumber">N° du lane.</param>
		public void rmwAddCurrentReference(int laneNumber) {
			// laneNumber does not affect the reference bookmark, which is placed at the current
			// position.
			nqDefectBookmarksProvider.Instance.AddNewReferenceBookmark(mPosition);
		}

		/// <summary>
		/// Remplacement de <see cref="AddCurrentDefect(int)"/>.
		/// </summary>
		/// <param name="laneNumber"><see cref="AddCurrentDefect(int)"/>.</param>
		public void rmwAddCurrentDefect(int laneNumber) {
			// laneNumber is 1-based. Values 1 to 32 map to Defects[0] to Defects[31], and 0 gives
			// index -1 and throws.
			AddCurrentDefect(laneNumber - 1);
			// AddCurrentDefect does not move mPosition, so the stored position equals the defect
			// just added. The storage index is -1.
			StoreLastPosition(laneNumber - 1, mPosition, -1);
		}

		/// <summary>
		/// Remplacement de <see cref="AddCurrentDefect(int, int)"/>.
		/// </summary>
		/// <param name="laneNumber"><see cref="AddCurrentDefect(int, int)"/>.</param>
		public void rmwAddCurrentDefect(int laneNumber, int storageIndex) {
			AddCurrentDefect(laneNumber - 1, storageIndex);
			StoreLastPosition(laneNumber - 1, mPosition, storageIndex);
		}

		/// <summary>
		/// Remplacement de <see cref="AddDefect(int, int)"/>.
		/// </summary>
		/// <param name="laneNumber"><see cref="AddDefect(int, int)"/>.</param>
		public void rmwAddDefect(int laneNumber, int repeatNumber) {
			// repeatNumber is used as the defect position, not as a count.
			AddDefect(laneNumber - 1, repeatNumber);
			StoreLastPosition(laneNumber - 1, repeatNumber, -1);
		}

		/// <summary>
		/// Remplacement de <see cref="AddTrackEvent(int, int)"/>.
		/// </summary>
		/// <param name="trackNumber"><see cref="AddTrackEvent(int, int)"/>.</param>
		public void rmwAddTrackEvent(int trackNumber, int repeatNumber) {
			// trackNumber is 1-based. Values 1 to 4 map to TrackEvents[0] to TrackEvents[3].
			AddTrackEvent(trackNumber - 1, repeatNumber);
			StoreLastPosition(trackNumber - 1, repeatNumber, -1);
		}

		public void Clear() {
			// Background workers are paused before the lists are emptied and resumed only after
			// every reset is done. Bookmarks belong to nqDefectBookmarksProvider and are not
			// cleared here.
			NotifyAllPresentersToUpdate(NotifyAction.PauseBackgroundWorker);
			foreach (var defect in Defects) {
				defect.Clear();
			}
			foreach (var track in TrackEvents) {
				track.Clear();
			}
			mPosition = 0.0;
			// Position, Minimum and Maximum all restart at 0, so the next increment gives 1.
			Minimum = Maximum = 0.0;
			ResetLastUsedIndicies();
			NotifyAllPresentersToUpdate(NotifyAction.ResumeBackgroundWorker);
		}
	}
}
