/*
 * Declares delegate signatures for roll map defect and event selection, focus, storage choice,
 * freeze and release callbacks.
 */
namespace TubeWpfControls
{
	/// <summary>
	/// Unlike the focus signatures, the selection variants also carry a storage index.
	/// </summary>
	public delegate void DefectSelectionEventHandler(int lane, double defectPosition, int storageIndex);
	public delegate void EventSelectionEventHandler(int track, double eventPosition, int storageIndex);

	public delegate void DefectFocusEventHandler(int lane, double defectPosition);
	public delegate void EventFocusEventHandler(int lane, double eventPosition);

	public delegate void DataStorageSelectionEventHandler(int storageIndex);
	public delegate void FreezeEventHandler(bool isFrozen);

	public delegate void ReleaseEventHandler();
}
