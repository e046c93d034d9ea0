CREATE KEYSPACE IF NOT EXISTS epost WITH replication = {'class': 'SimpleStrategy', 'replication_factor': 1};

CREATE TABLE IF NOT EXISTS epost.ps_file (
	job_no text,
	spool_no text,
	chunk_no int,
	data blob,
	PRIMARY KEY ((job_no, spool_no), chunk_no)
);
