/*
 * Plain record of one concatenation task and the input file paths it joins.
 */
using System.Collections.Generic;

namespace PSConcat {
	public class ConcatTask {
		public string taskId;
		public string jobNo;
		public string spoolNo;
		public int fileCount;
		public string outputPath;
		public string status;
		public List<string> filePaths;
	}
}
