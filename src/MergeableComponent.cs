/*
 * One source in a merged view: its file name, the prefix text for its messages, and its time
 * offset.
 */
using System;

namespace LogLib
{
	public class MergeableComponent
	{
		public MergeableComponent(string fileName, string prefix, TimeSpan delta)
		{
			FileName = fileName;
			Prefix = prefix;
			Delta = delta;
		}

		public string FileName { get; private set; }
		public string Prefix { get; private set; }
		public TimeSpan Delta { get; private set; }
	}
}
