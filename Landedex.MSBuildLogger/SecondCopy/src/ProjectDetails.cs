/*
 * Holds a project's display name and file path for tagging messages.
 */
namespace Landedex.MSBuildLogger
{
	internal class ProjectDetails
	{
		public string Name { get; set; }
		public string FileName { get; set; }
	}
}
