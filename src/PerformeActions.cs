/*
 * Names the current stage: idle, preparing, downloading or applying.
 */
namespace talnoza.FilesManager
{
	public enum PerformeActions
	{
		Nothing = 0,
		Preparing = 1,
		Downloading = 2,
		Appling = 3
	}
}
