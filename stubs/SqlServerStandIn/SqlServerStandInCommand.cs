// Part of the SQL Server stand-in on PostgreSQL (see SqlServerStandInConnection).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs a CommandType.StoredProcedure command dbo.Name with parameters @A, @B as
    /// SELECT * FROM dbo.Name(a => $1, b => $2), whatever DbParameter type was added. A string goes
    /// untyped, so that PostgreSQL reads it as the function's declared type; a parameter left out
    /// takes the function's DEFAULT.
    /// </summary>
    public class SqlServerStandInCommand : DbCommand
    {
        /// <summary>
        /// Prepare does nothing here, unlike SqlCommand.Prepare, which prepares the command on the
        /// server.
        /// </summary>
        private readonly NpgsqlCommand _command = new NpgsqlCommand();
        private readonly SqlServerStandInParameterCollection _parameters = new SqlServerStandInParameterCollection();
        private SqlServerStandInConnection _connection;

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get => _command.CommandTimeout;
            set => _command.CommandTimeout = value;
        }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (SqlServerStandInConnection)value;
                _command.Connection = _connection?.PostgreSqlConnection;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        protected override DbTransaction DbTransaction
        {
            get => _command.Transaction;
            set => _command.Transaction = (NpgsqlTransaction)value;
        }

        public override void Cancel() => _command.Cancel();

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();

        public override int ExecuteNonQuery() => PostgreSqlCommand().ExecuteNonQuery();

        public override object ExecuteScalar() => PostgreSqlCommand().ExecuteScalar();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => PostgreSqlCommand().ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _command.Dispose();
            base.Dispose(disposing);
        }

        private NpgsqlCommand PostgreSqlCommand()
        {
            _command.Parameters.Clear();
            var arguments = new List<string>();
            foreach (DbParameter parameter in _parameters)
            {
                arguments.Add(parameter.ParameterName.TrimStart('@') + " => $" + (arguments.Count + 1));
                // Only each parameter's name and value carry over, and its direction is dropped,
                // so an output parameter never gets a value back, unlike with SqlCommand.
                _command.Parameters.Add(parameter.Value is string
                    ? new NpgsqlParameter { Value = parameter.Value, NpgsqlDbType = NpgsqlDbType.Unknown }
                    : new NpgsqlParameter { Value = parameter.Value ?? DBNull.Value });
            }
            _command.CommandText = CommandType == CommandType.StoredProcedure
                ? "SELECT * FROM " + CommandText + "(" + string.Join(", ", arguments) + ")"
                : CommandText;
            return _command;
        }
    }
}
