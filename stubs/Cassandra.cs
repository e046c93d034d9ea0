// Stand-in for the DataStax C# driver (CassandraCSharpDriver) and the Cassandra cluster, neither of which can be had here:
// only the members that SPCommon.CassandraService calls. Keyspace K is the folder K under $CASSANDRA_DATA (default
// ./cassandra-data); each INSERT is appended as one JSON line {column: value} to table.jsonl there, a blob as base64.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Newtonsoft.Json;

namespace Cassandra {
	public class Builder {
		public Builder AddContactPoints(params string[] contactPoints) {
			return this;
		}

		public Builder WithCredentials(string username, string password) {
			return this;
		}

		public Cluster Build() {
			return new Cluster();
		}
	}

	public class Cluster : IDisposable {
		public static Builder Builder() {
			return new Builder();
		}

		public ISession Connect(string keyspace) {
			return new Session(Path.Combine(Environment.GetEnvironmentVariable("CASSANDRA_DATA") ?? "cassandra-data", keyspace));
		}

		public void Dispose() {
		}
	}

	public class SimpleStatement {
		public readonly string cql;
		public readonly object[] values;

		public SimpleStatement(string cql, params object[] values) {
			this.cql = cql;
			this.values = values;
		}
	}

	public interface ISession : IDisposable {
		void Execute(SimpleStatement statement);
	}

	class Session : ISession {
		private static readonly Regex insertRegEx = new Regex(@"^INSERT INTO (\w+) \(([\w, ]+)\) VALUES \([?, ]+\)$");
		private readonly string folder;

		public Session(string folder) {
			this.folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(this.folder);
		}

		public void Execute(SimpleStatement statement) {
			Match match = insertRegEx.Match(statement.cql);
			if (!match.Success) throw new NotSupportedException(statement.cql);
			string[] columns = match.Groups[2].Value.Split(',');
			Dictionary<string, object> row = new Dictionary<string, object>();
			for (int i = 0; i < columns.Length; i++) {
				row[columns[i].Trim()] = statement.values[i];
			}
			lock (insertRegEx) {
				File.AppendAllText(Path.Combine(folder, match.Groups[1].Value + ".jsonl"), JsonConvert.SerializeObject(row) + "\n");
			}
		}

		public void Dispose() {
		}
	}
}
