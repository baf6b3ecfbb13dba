// Stands in for SQL Server, which these machines don't have: a DbConnection around an
// NpgsqlConnection, whose commands run a stored procedure dbo.Name with parameters @A, @B as
// SELECT * FROM dbo.Name(a => $1, b => $2) on PostgreSQL.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
    public class SqlServerStandInConnection : DbConnection
    {
        /// <summary>
        /// The string goes to Npgsql, so it must use PostgreSQL's keys (Host, Username), not the
        /// ones SqlConnection takes.
        /// </summary>
        public SqlServerStandInConnection(string connectionString)
        {
            PostgreSqlConnection = new NpgsqlConnection(connectionString);
        }

        internal NpgsqlConnection PostgreSqlConnection { get; }

        public override string ConnectionString
        {
            get => PostgreSqlConnection.ConnectionString;
            set => PostgreSqlConnection.ConnectionString = value;
        }

        public override string Database => PostgreSqlConnection.Database;

        public override string DataSource => PostgreSqlConnection.DataSource;

        public override string ServerVersion => PostgreSqlConnection.ServerVersion;

        public override ConnectionState State => PostgreSqlConnection.State;

        public override void ChangeDatabase(string databaseName) => PostgreSqlConnection.ChangeDatabase(databaseName);

        public override void Open() => PostgreSqlConnection.Open();

        public override void Close() => PostgreSqlConnection.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => PostgreSqlConnection.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new SqlServerStandInCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                PostgreSqlConnection.Dispose();
            base.Dispose(disposing);
        }
    }
}
