/*
 * Connects to a Cassandra keyspace and stores a file as numbered blob rows keyed by job and spool
 * number. connect must run first, since uploadPsFile and Dispose use the session and cluster it
 * sets.
 */
using System;
using System.IO;

using Cassandra;

namespace SPCommon {
	// The file store: PostScript files kept in chunks in the Cassandra table ps_file (db/epost.cql).
	public class CassandraService : IDisposable {
		private Cluster cluster;
		private ISession session;

		public void connect(string[] contactPoints, string uid, string pwd, string keyspace) {
			cluster = Cluster.Builder().AddContactPoints(contactPoints).WithCredentials(uid, pwd).Build();
			session = cluster.Connect(keyspace);
		}

		public void uploadPsFile(string path, string jobNo, string spoolNo, long chunkSize) {
			using (FileStream fs = File.OpenRead(path)) {
				// With a chunk size of 100, a 250-byte file becomes rows 0, 1 and 2 holding 100,
				// 100 and 50 bytes. A zero size gives an empty buffer, so Read returns 0 and
				// nothing is stored.
				byte[] buffer = new byte[chunkSize];
				int chunkNo = 0;
				int read;
				while ((read = fs.Read(buffer, 0, buffer.Length)) > 0) {
					// The copy keeps the last, shorter chunk from carrying stale bytes left in the
					// buffer by the read before it.
					byte[] data = new byte[read];
					Array.Copy(buffer, data, read);
					session.Execute(new SimpleStatement("INSERT INTO ps_file (job_no, spool_no, chunk_no, data) VALUES (?, ?, ?, ?)", jobNo, spoolNo, chunkNo++, data));
				}
			}
		}

		public void Dispose() {
			session.Dispose();
			cluster.Dispose();
		}
	}
}
