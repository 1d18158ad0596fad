/*
 * Names a log source as either a single file name or an array of components to merge.
 * BuildFileName gives the file name, or a fixed label when the source is merged.
 */
namespace LogLib
{
	public class LogEntity
	{
		public LogEntity(string fileName)
		{
			FileName = fileName;
		}

		public LogEntity(MergeableComponent[] components)
		{
			Components = components;
		}

		public string FileName { get; private set; }
		public MergeableComponent[] Components { get; private set; }

		public string BuildFileName()
		{
			if (FileName != null)
			{
				return FileName;
			}
			return "--Merged--";
		}
	}
}
