/*
 * Runs the concatenation service: Main builds the singleton, Init reads PSCConfig.json and
 * connects the Cassandra file store, Run hosts the Nancy endpoints until a console line is read,
 * and Cleanup disposes the store. Tasks live in MySQL as one TMS_PS_CONCATTASK header row plus
 * TMS_PS_CONCATTASK_DTL rows keyed by FILE_NO. ConcatPSFiles merges a task's PostScript files into
 * one output file, renumbers its pages and uploads it, so Init must run before any request reaches
 * it.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

using System.Threading;
using System.Timers;


using MySql.Data.MySqlClient;

using Nancy;
using Nancy.Owin;
using Nancy.Hosting.Self;
using Nancy.Responses;

using RestSharp;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SPCommon;


namespace PSConcat {
    class Program {
        /// <summary>
        /// Run blocks until a console line arrives, so Cleanup runs only after the server has
        /// stopped.
        /// </summary>
        static void Main(string[] args) {
			PSConcat psc = PSConcat.getInstance();
			psc.Init();
			psc.Run();
			psc.Cleanup();
        }
    }

	public sealed class PSConcat {
		/// <summary>
		/// Created eagerly and shared by Main and the Nancy module; config holds the defaults until
		/// Init replaces it.
		/// </summary>
		private static readonly PSConcat instance = new PSConcat();
		/// <summary>
		/// Set by Init and cleared by Cleanup; ConcatPSFiles needs it for the upload.
		/// </summary>
		private CassandraService cassandraService;

		public static PSConcat getInstance() {
			return PSConcat.instance;
		}

		public Config config = new Config();

		private PSConcat() {
		}

		public void Init() {
			LoadConfig();
			// JObject.FromObject builds a separate tree, so masking the two passwords here only
			// hides them in the log and leaves config untouched.
			JObject configLog = JObject.FromObject(config);
			configLog["dbPwd"] = "***";
			configLog["filePwd"] = "***";
			Console.WriteLine("Config : " + configLog.ToString());
			cassandraService = new CassandraService();
			cassandraService.connect(new string[] { config.fileServer }, config.fileUid, config.filePwd, config.fileDatabase);
		}

		public void Cleanup() {
			cassandraService.Dispose();
			cassandraService = null;
		}

		public void Run() {
			var configuration = new HostConfiguration() {
				UrlReservations = new UrlReservations() {
					CreateAutomatically = true
				}
			};

			String lsUri = config.serverUri;
			// Disposing the host at the end of the using stops serving, so requests are handled
			// only while ReadLine waits for input.
			using(var host = new NancyHost(new Uri(lsUri), new DefaultNancyBootstrapper(), configuration)) {
				host.Start();  // start hosting
				Console.WriteLine("Running on " + lsUri);
				Console.ReadLine();
			}
		}

		public MySqlConnection GetDBConnection() {
			MySqlConnection dbConn = new MySqlConnection(String.Format("Server={0};Database={1};Uid={2};Pwd={3}", 
				config.dbServer, 
				config.dbDatabase, 
				config.dbUid, 
				config.dbPwd));

			return dbConn;
		}

		/// <summary>
		/// Writes a fixed 30-file test task; deleting first lets the same id be reused without
		/// duplicate rows, and FILE_NO runs 0 to 29 to match the indexes LoadConcatTask fills.
		/// </summary>
		public void CreateTestConcatTask(string taskId) {
			ConcatTask task = new ConcatTask();
			task.taskId = taskId;
			task.jobNo = "J1";
			task.spoolNo = "S1";
			task.fileCount = 30;
			task.outputPath = String.Format(@"d:\dev\POSTOPIA\print\output\{0}.ps", task.taskId);
			task.filePaths = new List<string>();
			for (int i = 0; i < task.fileCount; i++) {
				task.filePaths.Add(string.Format(@"d:\dev\POSTOPIA\print\output\{0}-{1}.ps", task.taskId, i));
			}

			DeleteConcatTask(taskId);
			using(MySqlConnection dbConn = GetDBConnection()) {
				dbConn.Open();

				MySqlCommand cmd;

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "INSERT INTO TMS_PS_CONCATTASK (TASK_ID, JOB_NO, SPOOL_NO, FILE_COUNT, OUTPUT_PATH) VALUES (@taskId, @jobNo, @spoolNo, @fileCount, @outputPath)";
				cmd.Parameters.AddWithValue("@taskId", task.taskId);
				cmd.Parameters.AddWithValue("@jobNo", task.jobNo);
				cmd.Parameters.AddWithValue("@spoolNo", task.spoolNo);
				cmd.Parameters.AddWithValue("@fileCount", task.fileCount);
				cmd.Parameters.AddWithValue("@outputPath", task.outputPath);
				cmd.ExecuteNonQuery();

				for (int i = 0; i < task.fileCount; i++) {
					cmd = new MySqlCommand("", dbConn);
					cmd.CommandText = "INSERT INTO TMS_PS_CONCATTASK_DTL (TASK_ID, FILE_NO, FILE_PATH) VALUES (@taskId, @fileNo, @filePath)";
					cmd.Parameters.AddWithValue("@taskId", task.taskId);
					cmd.Parameters.AddWithValue("@fileNo", i);
					cmd.Parameters.AddWithValue("@filePath", task.filePaths[i]);
					cmd.ExecuteNonQuery();
				}
			}
		}

		public void DeleteConcatTask(string taskId) {
			using(MySqlConnection dbConn = GetDBConnection()) {
				dbConn.Open();

				MySqlCommand cmd;

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "DELETE FROM TMS_PS_CONCATTASK WHERE TASK_ID=@taskId";
				cmd.Parameters.AddWithValue("@taskId", taskId);
				cmd.ExecuteNonQuery();

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "DELETE FROM TMS_PS_CONCATTASK_DTL WHERE TASK_ID=@taskId";
				cmd.Parameters.AddWithValue("@taskId", taskId);
				cmd.ExecuteNonQuery();
			}


		}

		/// <summary>
		/// Builds the task from the first matching header row, or returns null when none matches,
		/// then places each detail row at index FILE_NO of a list pre-sized to FILE_COUNT. With
		/// FILE_COUNT 3 and rows for FILE_NO 0 and 2 the list is [path0, "", path2]; a FILE_NO of 3
		/// or more throws ArgumentOutOfRangeException.
		/// </summary>
		public ConcatTask LoadConcatTask(string taskId) {
			ConcatTask task = null;
			using (MySqlConnection dbConn = GetDBConnection()) {
				dbConn.Open();

				MySqlCommand cmd;

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "SELECT * FROM TMS_PS_CONCATTASK WHERE TASK_ID=@taskId";
				cmd.Parameters.AddWithValue("@taskId", taskId);

				MySqlDataReader dbReader = cmd.ExecuteReader();

				if (!dbReader.HasRows) {
					return task;
				}

				task = new ConcatTask();

				while(dbReader.Read()) {
					task.taskId = (string)dbReader["TASK_ID"];
					task.jobNo = (string)dbReader["JOB_NO"];
					task.spoolNo = (string)dbReader["SPOOL_NO"];
					task.fileCount = (int)dbReader["FILE_COUNT"];
					task.outputPath = (string)dbReader["OUTPUT_PATH"];
					task.status = dbReader["STATUS"] == DBNull.Value ? null : (string)dbReader["STATUS"];
					break;
				}

				dbReader.Close();

				task.filePaths = new List<string>();
				for (int i = 0; i < task.fileCount; i++) {
					task.filePaths.Add("");
				}

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "SELECT * FROM TMS_PS_CONCATTASK_DTL WHERE TASK_ID=@taskId";
				cmd.Parameters.AddWithValue("@taskId", taskId);

				dbReader = cmd.ExecuteReader();

				while(dbReader.Read()) {
					task.filePaths[(int)dbReader["FILE_NO"]] = (string)dbReader["FILE_PATH"];
				}

				dbReader.Close();
			}

			return task;
		}

		/// <summary>
		/// Writes only the STATUS column; the endpoint passes "C" after the merged file is
		/// uploaded.
		/// </summary>
		public void SetTaskStatus(ConcatTask task, string status) {
			using (MySqlConnection dbConn = GetDBConnection()) {
				dbConn.Open();

				MySqlCommand cmd;

				cmd = new MySqlCommand("", dbConn);
				cmd.CommandText = "UPDATE TMS_PS_CONCATTASK SET STATUS=@status WHERE TASK_ID=@taskId";
				cmd.Parameters.AddWithValue("@taskId", task.taskId);
				cmd.Parameters.AddWithValue("@status", status);

				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Copies the first file through its pages up to %%Trailer, then appends only the page
		/// bodies of each other file, then finishes with the first file's trailer. Every %%Page:
		/// line is rewritten with a running count across all files, so a first file with 2 pages
		/// followed by one with 3 gives pages 1 to 5.
		/// </summary>
		public void ConcatPSFiles(ConcatTask task) {

			List<string> filePaths = task.filePaths;

			Regex commentRegEx		= new Regex("^%%EndComments");
			Regex beginFontRegEx	= new Regex("^%%BeginFont");
			Regex endFontRegEx		= new Regex("^%%EndFont");
			Regex beginResourceRegEx = new Regex("^%%BeginResource");
			Regex endResourceRegEx	= new Regex("^%%EndResource");
			Regex beginProcSetRegEx = new Regex("^%%BeginProcSet");
			Regex endProcSetRegEx   = new Regex("^%%EndProcSet");
			Regex beginDocRegEx		= new Regex("^%%BeginDocument");
			Regex endDocRegEx		= new Regex("^%%EndDocument");
			Regex beginBinaryRegEx	= new Regex("^%%BeginBinary");
			Regex endBinaryRegEx	= new Regex("^%%EndBinary");
			Regex beginFileRegEx	= new Regex("^%%BeginFile");
			Regex endFileRegEx		= new Regex("^%%EndFile");
			Regex pageRegEx			= new Regex("^%%Page:");
			Regex pagesRegEx		= new Regex("^%%Pages:");
			Regex trailerRegEx		= new Regex("^%%Trailer");
			Regex EOFRegEx			= new Regex("%%EOF");
			Regex EPSFRegEx			= new Regex("%!");

			//no file suggests no page
			if (filePaths.Count < 1) return;

			string fileDir = Path.GetDirectoryName(task.outputPath);
			string filenameWithoutExt = Path.GetFileNameWithoutExtension(task.outputPath);
			string outputPathTmp1 = Path.Combine(Path.GetTempPath(), filenameWithoutExt + ".spa");//concat output file name with ext replaced spa (spool)
			string outputPathTmp = outputPathTmp1;
			string outputPathTmp2 = Path.Combine(fileDir, Path.GetFileName(outputPathTmp1));
			string outputPath = task.outputPath;
			string firstPagePath = filePaths[0];

			int curPageNo = 0;
			Encoding latin1 = Encoding.GetEncoding("iso-8859-1");//keeps every byte as it is

			using (StreamWriter sw = new StreamWriter(outputPath, false, latin1)) {
				using (StreamReader sr = new StreamReader(firstPagePath, latin1, false)) {

					int pageNo = 0;
					bool isProlog = true;
					bool isPreProcessing = true;
					bool isTrailer = false;
					bool isPagesDeferred = false;

					string line;
					while((line = sr.ReadLine()) != null) {
						if(isProlog) {
							if (commentRegEx.IsMatch(line))
								isProlog = false;// reduce regex matches once it's true
						}
						else if (isPreProcessing) {
							if (pageRegEx.IsMatch(line)) {
								isPreProcessing = false;
							}
						}

						// The first file's %%Trailer line is not written here; it stays in line
						// and is written after the other files.
						if(trailerRegEx.IsMatch(line)) {
							isTrailer = true;
						}
						if(isTrailer)
							break;

						if(pageRegEx.IsMatch(line)) {
							++pageNo;
							++curPageNo;
							// pageNo and curPageNo rise together, so both numbers in the rewritten
							// line hold the same running count; the original page label is
							// dropped.
							sw.WriteLine(string.Format("%%Page: ({0}) {1}\n",pageNo,curPageNo));
						}
						else if(isProlog && pagesRegEx.IsMatch(line) && !line.Contains("(atend)")) {
							isPagesDeferred = true;//the total is known only at the trailer
							sw.WriteLine("%%Pages: (atend)");
						}
						else {
							sw.WriteLine(line);
						}
					}

					foreach (string path in filePaths) {
						// A later entry equal to the first path is skipped, so repeating the first
						// path does not append it again.
						if (path.Equals(firstPagePath)) continue;

						// An empty path, as LoadConcatTask leaves for a missing FILE_NO, makes
						// this constructor throw ArgumentException.
						using (StreamReader sr1 = new StreamReader(path, latin1, false)) {

							string line1;
							bool isProlog1 = true;
							bool isPreProcessing1 = true;
							bool isTrailer1 = false;

							while ((line1 = sr1.ReadLine()) != null) {
								// Header lines up to %%EndComments and setup lines before this
								// file's first %%Page: are not written; output starts at that
								// %%Page: line and ends before %%Trailer.
								if (isProlog1) {
									if (commentRegEx.IsMatch(line1))
										isProlog1 = false;//reduce match attempts
								} else if (isPreProcessing1) {
									if (pageRegEx.IsMatch(line1)) {
										isPreProcessing1 = false;
									} else {
										continue;
									}
								}

								if(trailerRegEx.IsMatch(line1)) {
									isTrailer1 = true;
								}

								if(isTrailer1)
									break;

								if(isPreProcessing1) {
								}
								else if(pageRegEx.IsMatch(line1)) {
									++pageNo;
									++curPageNo;
									sw.WriteLine(string.Format("%%Page: {0} {1}\n",pageNo,curPageNo));
								}
								else {
									sw.WriteLine(line1);
								}
							}

							sr1.Close();
						}
					}

					// line is the first file's %%Trailer line; if that file had none it is null,
					// an empty line is written, and the copy loop below reads nothing more.
					sw.WriteLine(line);
					// When the header was switched to (atend), the total goes straight after
					// %%Trailer.
					if(isPagesDeferred)
						sw.WriteLine(string.Format("%%Pages: {0}", curPageNo));

					//update page count
					while((line = sr.ReadLine()) != null) {
						// Any %%Pages: line in the trailer is replaced by the total count.
						if(pagesRegEx.IsMatch(line)) {
							sw.WriteLine(string.Format("%%Pages: {0}", curPageNo));
						}
						else {
							sw.WriteLine(line);
						}
					}

					sr.Close();
				}

				sw.Close();
			}

			Console.WriteLine("- uploading {0} to {1}/{2} at {3}", outputPath, config.fileServer, config.fileDatabase, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			// Uploads only after the writer is closed, so the whole merged file is sent, with
			// jobNo, spoolNo and the configured chunk size.
			cassandraService.uploadPsFile(outputPath, task.jobNo, task.spoolNo, config.fileChunkSize);
			Console.WriteLine("\t done at {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

		}

		/// <summary>
		/// A missing or unparsable PSCConfig.json falls back to all defaults; a valid file that
		/// omits a field keeps that field's default value.
		/// </summary>
		public void LoadConfig() {
			try {
				using(StreamReader r = new StreamReader("PSCConfig.json")) {
					string json = r.ReadToEnd();
					this.config = JsonConvert.DeserializeObject<Config>(json);
				}
			} catch(Exception e) {
				Console.WriteLine("Config : PSCConfig.json not read, defaults used: " + e.Message);
				this.config = new Config();
			}
		}

		/// <summary>
		/// Sends a GET with a 3600000 ms (one hour) timeout and blocks until it ends; a body that
		/// is not a JSON object makes JObject.Parse throw to the caller.
		/// </summary>
		public JObject CallApi(string url) {
			RestClient client = new RestClient(url);
			client.Timeout = 3600000;

			RestRequest req = new RestRequest();

			IRestResponse res = client.Execute(req);
			string resStr = res.Content;

			return JObject.Parse(resStr);
		}

		/// <summary>
		/// Returns at once; the reply is parsed on a pool thread and then dropped.
		/// </summary>
		public void CallApiAsync(string url) {
			RestClient client = new RestClient(url);
			client.Timeout = 3600000;
			RestRequest req = new RestRequest();

			client.ExecuteAsync(req, response => {
				string resStr = response.Content;
				try {
					JObject.Parse(resStr);
				} catch(JsonReaderException) {
					//no answer, or one that is no JSON, must not end the process from this pool thread
				}
			});
		}

		/// <summary>
		/// Returns the raw response body bytes, with the same one-hour timeout.
		/// </summary>
		public byte[] DownloadApi(string url) {
			RestClient client = new RestClient(url);
			client.Timeout = 3600000;

			RestRequest req = new RestRequest();
			byte[] res = client.DownloadData(req);

			return res;
		}
	}
}
