/*
 * Serves GET /concat: it checks the task_id and optional callback query values, loads the task
 * through the shared PSConcat instance, merges and uploads its files, sets its status to "C", then
 * calls the callback URL. The reply is a JSON object with err, debug, count, stime and etime.
 */
using Nancy;

using System;
using System.Security.Cryptography;

using SPCommon;

using MySql.Data.MySqlClient;

using RestSharp;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace PSConcat {
	public class Config {
		public string serverUri = "http://localhost:5455";

		public string dbServer = "localhost";
		public string dbDatabase = "spagent";
		public string dbUid = "spagent";
		public string dbPwd = "YOUR_DB_PASSWORD";

		public string fileServer = "fileserver.example";
		public string fileDatabase = "epost";
		public string fileUid = "cassandra";
		public string filePwd = "YOUR_FILE_PASSWORD";

		public long fileChunkSize = 5242880;

		public string[] callbackHosts = new string[] { "localhost" };
	}

	public class PSCMainModule : NancyModule {
		public PSCMainModule() : base("/") {
			//http://localhost:5455/concat?task_id=asdf
			Get["/concat", true] = async (parameters, token) => {
				string resCode = null;
				string debug = null;
				DateTime startTime = DateTime.Now;
				long fileCount = 0;
				string task_id = Request.Query["task_id"];
				string callback = Request.Query["callback"];
				Console.Out.WriteLine("/concat task_id={0}, callback={1}", task_id, callback);
				// An empty task_id or a rejected callback gives E_INVALID_PARAMS with count 0; err
				// stays null when the task ran.
				if(string.IsNullOrEmpty(task_id) || !IsAllowedCallback(callback)) {
					resCode = "E_INVALID_PARAMS";
				} else {
					PSConcat psc = PSConcat.getInstance();
					ConcatTask task = psc.LoadConcatTask(task_id);
					if(task == null) {
						resCode = "E_TASK";
					} else {
						fileCount = task.fileCount;
						psc.ConcatPSFiles(task);
						psc.SetTaskStatus(task, "C");
						if(!string.IsNullOrEmpty(callback)) {
							// Runs after the status update, and the reply waits until the callback
							// answers.
							psc.CallApi(callback);
						}
					}
				}

				JObject res = new JObject();
				res["err"] = resCode;
				res["debug"] = debug;
				res["count"] = fileCount;
				res["stime"] = startTime.ToString("yyyy-MM-dd HH:mm:ss");
				res["etime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				return res.ToString();
			};
		}

		// a callback may go only to a host that callbackHosts names
		private static bool IsAllowedCallback(string callback) {
			Uri uri;
			return string.IsNullOrEmpty(callback) || (Uri.TryCreate(callback, UriKind.Absolute, out uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
				&& Array.IndexOf(PSConcat.getInstance().config.callbackHosts, uri.Host) >= 0);
		}
	}
}
