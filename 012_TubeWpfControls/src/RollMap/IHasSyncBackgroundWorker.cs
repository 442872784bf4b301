using System.Windows.Threading;
using System.Windows;

namespace TubeWpfControls.RollMap
{
	/// <summary>
	/// Interface having background worker to make the classes
	/// synchronized with worker thread
	/// </summary>
	public interface IHasSyncBackgroundWorker
	{
		/// <summary>
		/// background worker member which would be SyncBackgroundWorker
		/// </summary>
		SyncBackgroundWorker backgroundWorker { get; }
		/// <summary>
		/// function to stop the background worker
		/// </summary>
		void StopWorker();
		/// <summary>
		/// function to start the background worker
		/// </summary>
		void StartWorker();
		/// <summary>
		/// function to pause the background worker
		/// </summary>
		void PauseWorker();
		/// <summary>
		/// function to resume the background worker if paused
		/// </summary>
		void ResumeWorker();
	}
}
