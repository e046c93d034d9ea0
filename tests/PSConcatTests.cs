/*
 * Exercises the concat service end to end over HTTP, with MySQL task tables and the chunk store
 * written under the working folder. Before each test, the constructor copies PSCConfig.json into a
 * fresh temporary folder and makes that folder current. It moves the service to its own port and
 * calls Init. A static host on a second port serves CallbackModule, so callbacks and outgoing
 * calls land on a shared counter that tests read before and after acting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using MySql.Data.MySqlClient;

using Nancy;
using Nancy.Hosting.Self;

using Newtonsoft.Json.Linq;

using Xunit;

namespace PSConcat.Tests {
	// The local listener that the outgoing calls reach, served beside PSCMainModule.
	public class CallbackModule : NancyModule {
		/// <summary>
		/// Incremented with Interlocked because requests may be served on several threads at once.
		/// </summary>
		public static int calls;

		public CallbackModule() : base("/test") {
			Get["/json", true] = async (parameters, token) => {
				Interlocked.Increment(ref calls);
				return "{\"a\":1}";
			};
		}
	}

	public class PSConcatTests {
		private const string serverUri = "http://localhost:5456";
		private const string hostUri = "http://localhost:5457";
		/// <summary>
		/// Static, so one GUID-named folder is shared by every test in a run and kept apart from
		/// other runs.
		/// </summary>
		private static readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "psconcat-" + Guid.NewGuid())).FullName;
		/// <summary>
		/// ISO-8859-1 stores é as one byte, so character counts equal byte counts when sizing
		/// chunks below.
		/// </summary>
		private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
		private readonly PSConcat psc = PSConcat.getInstance();

		public PSConcatTests() {
			// If no parent folder holds PSCConfig.json, GetDirectoryName reaches null at the root
			// and Path.Combine throws.
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "PSCConfig.json"))) dir = Path.GetDirectoryName(dir);
			JObject config = JObject.Parse(File.ReadAllText(Path.Combine(dir, "PSCConfig.json")));
			// The service listens on 5456 so that it does not clash with the callback host on
			// 5457.
			config["serverUri"] = serverUri;
			// The current directory is process-wide, so relative paths such as PSCConfig.json and
			// cassandra-data resolve under work in every test.
			Directory.SetCurrentDirectory(work);
			File.WriteAllText("PSCConfig.json", config.ToString());
			psc.Init();
		}

		// Served for all tests and never stopped, so that no answer is cut off.
		private static readonly NancyHost host = Serve();

		private static NancyHost Serve() {
			NancyHost host = new NancyHost(new Uri(hostUri), new DefaultNancyBootstrapper(), new HostConfiguration());
			host.Start();
			return host;
		}

		/// <summary>
		/// WebClient throws on non-success status codes, so these tests only see error answers that
		/// come back as JSON bodies.
		/// </summary>
		private static JObject Get(string path) {
			return JObject.Parse(new WebClient().DownloadString(hostUri + path));
		}

		private object Sql(string sql, params object[] values) {
			using (MySqlConnection dbConn = psc.GetDBConnection()) {
				dbConn.Open();
				MySqlCommand cmd = new MySqlCommand(sql, dbConn);
				for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
				return cmd.ExecuteScalar();
			}
		}

		[Fact]
		public void MainLogsMaskedConfigServesAndStopsOnEnter() {
			StringWriter output = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(output);
			// The single newline lets the entry point's wait for Enter return at once. Output is
			// captured and restored in finally, even if Main throws.
			Console.SetIn(new StringReader("\n"));
			try {
				typeof(PSConcat).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
			} finally {
				Console.SetOut(stdout);
			}
			Assert.Contains("\"dbPwd\": \"***\"", output.ToString());
			Assert.Contains("\"filePwd\": \"***\"", output.ToString());
			Assert.Contains("Running on " + serverUri, output.ToString());
		}

		[Fact]
		public void ConcatJoinsPagesStoresChunksSetsStatusAndCallsBack() {
			// Deleting first lets the insert succeed when the database still holds this task from
			// an earlier run.
			psc.DeleteConcatTask("T-concat");
			string outputPath = Path.Combine(work, "out.ps");
			Sql("INSERT INTO TMS_PS_CONCATTASK (TASK_ID, JOB_NO, SPOOL_NO, FILE_COUNT, OUTPUT_PATH) VALUES (@p0, @p1, @p2, 3, @p3)", "T-concat", "J-concat", "S1", outputPath);
			for (int i = 0; i < 3; i++) {
				string path = Path.Combine(work, i + ".ps");
				File.WriteAllText(path, "%!PS-Adobe-3.0\n%%Pages: (atend)\n%%EndComments\n/p" + i + " { } def\n%%Page: 1 1\n(page\u00e9 " + i + ") show showpage\n%%Trailer\n%%Pages: 1\n%%EOF\n", latin1);
				Sql("INSERT INTO TMS_PS_CONCATTASK_DTL (TASK_ID, FILE_NO, FILE_PATH) VALUES (@p0, @p1, @p2)", "T-concat", i, path);
			}
			// Only the first file's header and prolog are kept. The pages are renumbered 1 to 3,
			// with one trailer saying %%Pages: 3.
			string expected = "%!PS-Adobe-3.0\n%%Pages: (atend)\n%%EndComments\n/p0 { } def\n%%Page: (1) 1\n\n(page\u00e9 0) show showpage\n%%Page: 2 2\n\n(page\u00e9 1) show showpage\n%%Page: 3 3\n\n(page\u00e9 2) show showpage\n%%Trailer\n%%Pages: 3\n%%EOF\n";
			// For length L, chunks of L/3+1 need exactly three rows: two hold fewer than L bytes
			// once L exceeds 6, and three hold at least L. For example, L=300 gives 101, 101 and
			// 98.
			psc.config.fileChunkSize = expected.Length / 3 + 1;
			// The counter is shared with other tests, so only the increase is checked.
			int calls = CallbackModule.calls;

			// Escaping keeps the callback's own ':' and '/' inside one query value.
			JObject res = Get("/concat?task_id=T-concat&callback=" + Uri.EscapeDataString(hostUri + "/test/json"));

			Assert.Equal(JTokenType.Null, res["err"].Type);
			Assert.Equal(3, (int)res["count"]);
			Assert.Equal(expected, File.ReadAllText(outputPath, latin1));
			Assert.Equal("C", psc.LoadConcatTask("T-concat").status);
			Assert.Equal(calls + 1, CallbackModule.calls);
			// The jsonl file only grows, so rows are filtered down to this job and spool.
			JObject[] rows = File.ReadAllLines(Path.Combine("cassandra-data", "epost", "ps_file.jsonl")).Select(JObject.Parse).Where(r => (string)r["job_no"] == "J-concat" && (string)r["spool_no"] == "S1").ToArray();
			Assert.Equal(new[] { 0, 1, 2 }, rows.Select(r => (int)r["chunk_no"]));
			// Json.NET decodes each base64 data string to bytes, and the chunks in order must
			// rebuild the output file.
			Assert.Equal(File.ReadAllBytes(outputPath), rows.SelectMany(r => (byte[])r["data"]));
		}

		[Fact]
		public void ConcatAnswersErrorsForMissingOrUnknownTask() {
			// A missing task_id gives E_INVALID_PARAMS and an unknown one gives E_TASK. Both
			// report a count of 0, and a callback on another host gives E_INVALID_PARAMS rather
			// than E_TASK.
			JObject res = Get("/concat");
			Assert.Equal("E_INVALID_PARAMS", (string)res["err"]);
			Assert.Equal(0, (int)res["count"]);
			res = Get("/concat?task_id=no-such-task");
			Assert.Equal("E_TASK", (string)res["err"]);
			Assert.Equal(0, (int)res["count"]);
			res = Get("/concat?task_id=no-such-task&callback=" + Uri.EscapeDataString("http://fileserver.example/done"));
			Assert.Equal("E_INVALID_PARAMS", (string)res["err"]);
		}

		[Fact]
		public void TestTaskIsWrittenReadUpdatedAndDeleted() {
			// The fixture has job J1, spool S1, no status and 30 files numbered 0 to 29. Deleting
			// it also removes the detail rows.
			psc.CreateTestConcatTask("T-fixture");
			ConcatTask task = psc.LoadConcatTask("T-fixture");
			Assert.Equal(new object[] { "J1", "S1", 30, null }, new object[] { task.jobNo, task.spoolNo, task.filePaths.Count, task.status });
			Assert.EndsWith("T-fixture-29.ps", task.filePaths[29]);
			psc.SetTaskStatus(task, "C");
			Assert.Equal("C", psc.LoadConcatTask("T-fixture").status);
			psc.DeleteConcatTask("T-fixture");
			Assert.Null(psc.LoadConcatTask("T-fixture"));
			Assert.Equal(0L, Sql("SELECT COUNT(*) FROM TMS_PS_CONCATTASK_DTL WHERE TASK_ID=@p0", "T-fixture"));
		}

		[Fact]
		public void OutgoingCallsReachTheListener() {
			string url = hostUri + "/test/json";
			Assert.Equal(1, (int)psc.CallApi(url)["a"]);
			int calls = CallbackModule.calls;
			// The unreachable port must fail without throwing here or counting. The loop waits up
			// to 100 × 100 ms for the one real call to arrive.
			psc.CallApiAsync("http://localhost:1/");
			psc.CallApiAsync(url);
			for (int i = 0; i < 100 && CallbackModule.calls == calls; i++) Thread.Sleep(100);
			Assert.Equal(calls + 1, CallbackModule.calls);
			Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(psc.DownloadApi(url)));
		}
	}
}
