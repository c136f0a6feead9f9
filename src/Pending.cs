/*
 * Names the pending step, if any: none, download or apply.
 */
namespace talnoza.FilesManager
{
	public enum Pending
	{
		Nothing = 0,
		Download = 1,
		Apply = 2
	}
}
