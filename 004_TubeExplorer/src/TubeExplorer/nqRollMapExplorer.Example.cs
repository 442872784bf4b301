/*
 * Opens a roll map explorer on a path and file name, then lists the numbers of its defect entries.
 */
namespace TubeExplorerDoc
{
	//nq_Example_Open_RollMapExplorer
	public class nqRollMapExplorerExample
	{
		public void Test()
		{
			var rme = new TubeExplorer.nqRollMapExplorer(string.Empty /*someRootingPath*/ , string.Empty /*someRootedPath*/ );
            rme.GetDefectiveEntries();
		}
	}
	//nq_Example_Open_RollMapExplorer
}
