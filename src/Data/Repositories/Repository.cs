/*
 * Runs stored procedures through an IDbManager and maps their results to typed lists, scalars,
 * dictionaries or output values. Callers build Parameter or ParameterSql objects with the
 * CreateInputParameter and CreateParameter helpers. Each execute method creates a stored-procedure
 * command, copies every parameter onto a provider parameter and runs it, and most of them set a
 * 600-second timeout first. Delete, Insert, InsertOrUpdate and Update take their procedure name
 * from virtual properties that throw NotImplementedException until a derived class overrides them.
 * The Sql-suffixed methods skip the manager's command factory and build a SqlCommand over the
 * manager's connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using LeadTracker.Code.Helpers;
using LeadTracker.Data.Entities;

namespace LeadTracker.Data.Repositories
{
    public class Repository : IRepository
    {
        /// <summary>
        /// Supplies commands, the connection string, readers and output values, and is shared by
        /// every call made through this instance.
        /// </summary>
        private readonly IDbManager _dbManager;

        public Repository(IDbManager dbManager)
        {
            _dbManager = dbManager;
        }

        /// <summary>
        /// These are the procedure names used by Delete, InsertOrUpdate, Insert and Update. Reading
        /// one that a subclass has not overridden throws NotImplementedException at call time,
        /// before any command is built.
        /// </summary>
        protected virtual string DeleteStoreProcedure => throw new NotImplementedException("");

        protected virtual string InsertOrUpdateStoreProcedure => throw new NotImplementedException();

        protected virtual string InsertStoreProcedure => throw new NotImplementedException("");

        protected virtual string UpdateStoreProcedure => throw new NotImplementedException("");

        /// <summary>
        /// DateTime and int cannot be null, so these two overloads always pass a boxed value and
        /// never produce DBNull.
        /// </summary>
        protected Parameter CreateInputParameter(string parameterName, DateTime value)
        {
            return CreateParameter(parameterName, DbType.DateTime, ParameterDirection.Input, value);
        }

        protected Parameter CreateInputParameter(string parameterName, int value)
        {
            return CreateParameter(parameterName, DbType.Int32, ParameterDirection.Input, value);
        }

        protected Parameter CreateInputParameter(string parameterName, int? value)
        {
            return CreateParameterSafe(parameterName, DbType.Int32, ParameterDirection.Input, value);
        }
        protected Parameter CreateInputParameter(string parameterName, string value)
        {
            return CreateParameterSafe(parameterName, DbType.String, ParameterDirection.Input, value);
        }

        protected Parameter CreateInputParameter(string parameterName, bool? value)
        {
            return CreateParameterSafe(parameterName, DbType.Boolean, ParameterDirection.Input, value);
        }


        /// <summary>
        /// Both the DbType and the SqlDbType overloads replace a null value with DBNull.Value and
        /// leave Size null. The execute methods then leave the provider parameter's Size untouched.
        /// </summary>
        protected Parameter CreateParameter(string parameterName, DbType type, ParameterDirection direction, object value)
        {
            return new Parameter
            {
                Direction = direction,
                ParameterName = parameterName,
                Type = type,
                Value = value ?? DBNull.Value
            };
        }

        /// <summary>
        /// Passing a SqlDbType selects this overload. Its result feeds ExecuteScalarSql and GetSql,
        /// not the DbType-based methods.
        /// </summary>
        protected ParameterSql CreateParameter(string parameterName, SqlDbType type, ParameterDirection direction, object value)
        {
            return new ParameterSql
            {
                Direction = direction,
                ParameterName = parameterName,
                Type = type,
                Value = value ?? DBNull.Value
            };
        }

        /// <summary>
        /// Unlike the other factories, this one keeps a null value as null instead of turning it
        /// into DBNull.Value. It sets Size, which each execute method copies onto the provider
        /// parameter only when it has a value.
        /// </summary>
        protected Parameter CreateParameter(string parameterName, DbType type, ParameterDirection direction, object value, int size)
        {
            return new Parameter
            {
                Direction = direction,
                ParameterName = parameterName,
                Type = type,
                Value = value,
                Size = size
            };
        }

        /// <summary>
        /// Repeats the DBNull substitution that CreateParameter already performs, then delegates to
        /// the four-argument DbType overload.
        /// </summary>
        protected Parameter CreateParameterSafe(string parameterName, DbType type, ParameterDirection direction, object value)
        {
            value = value ?? DBNull.Value;

            return CreateParameter(parameterName, type, direction, value);
        }
        /// <summary>
        /// Runs DeleteStoreProcedure without reading a result set. A null parameter list becomes
        /// empty, so the procedure is called with no arguments.
        /// </summary>
        protected void Delete(IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(DeleteStoreProcedure);
            // CommandTimeout is in seconds, so 600 allows ten minutes before the provider abandons
            // the command and throws; the other execute methods use the same value.
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            // Copies each description onto a parameter created by the command itself, so the
            // parameter type matches the manager's provider. Size is set only when given,
            // otherwise the provider default stands. The same loop recurs in every execute method
            // below.
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            // The manager executes the command, and nothing is read back, including output
            // parameter values.
            _dbManager.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Same as Delete but with a procedure named by the caller. Output parameter values are not
        /// copied back into the Parameter objects.
        /// </summary>
        protected void ExecuteNonQuery(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            _dbManager.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Returns whatever the manager's ExecuteScalar&lt;T&gt; yields for the command; the null
        /// and DBNull handling is left to the manager.
        /// </summary>
        protected T ExecuteScalar<T>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            return _dbManager.ExecuteScalar<T>(command);
        }
        protected T ExecuteScalarSql<T>(string storedProcedureName, IList<ParameterSql> parameters)
        {
            // Uses a dedicated SqlConnection built from the manager's connection string. The using
            // block disposes it when the method ends, even when ExecuteScalar throws.
            using (var sqlcon = new SqlConnection(_dbManager.GetConnectionString()))
            {
                // The procedure name is the command text, and CommandType.StoredProcedure makes
                // SqlClient call it by name instead of parsing it as a statement.
                var command = new SqlCommand(storedProcedureName, sqlcon);
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 600;
                if (parameters == null)
                    parameters = new List<ParameterSql>();

                foreach (var param in parameters)
                {
                    var dbParam = command.CreateParameter();
                    dbParam.Value = param.Value;
                    dbParam.ParameterName = param.ParameterName;
                    dbParam.Direction = param.Direction;
                    // SqlDbType is set directly, so SqlDbType members that have no DbType
                    // equivalent can be used here.
                    dbParam.SqlDbType = param.Type;
                    if (param.Size.HasValue)
                        dbParam.Size = param.Size.Value;

                    command.Parameters.Add(dbParam);
                }
                // SqlCommand.ExecuteScalar requires an open connection, so Open must come before
                // it.
                sqlcon.Open();
                var result = command.ExecuteScalar();
                // A null result (no rows) and a DBNull result (NULL in the first column) both
                // become default(T), for example 0 for int. Otherwise the object is unboxed
                // directly, so a boxed int read with T = long throws InvalidCastException.
                return result == null || result is DBNull ? default(T) : (T)result;
            }
        }
        /// <summary>
        /// Binds a SqlCommand to a new SqlConnection from the manager's connection string, hands it
        /// to the manager's ExecuteReader, and maps the rows to a list of T.
        /// </summary>
        protected IList<T> GetSql<T>(string storedProcedureName, IList<ParameterSql> parameters)
        {
            var sqlcon = new SqlConnection(_dbManager.GetConnectionString());
            var command = new SqlCommand(storedProcedureName, sqlcon);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 600;
            // As in the other methods, a null list becomes empty, so the loop below simply adds
            // nothing.
            if (parameters == null)
                parameters = new List<ParameterSql>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.SqlDbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            // The list is returned from inside the using block, so the reader is disposed right
            // after ConvertTo<T> has finished with it.
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T>();
            }
        }
        /// <summary>
        /// Main query path: runs the procedure through the manager's command and maps the reader's
        /// rows to a list of T.
        /// </summary>
        protected IList<T> Get<T>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T>();
            }
        }

        /// <summary>
        /// Returns the reader without disposing it. The caller owns the reader and must dispose it
        /// once it has finished reading.
        /// </summary>
        protected IDataReader GetReader(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            return _dbManager.ExecuteReader(command);
        }

        /// <summary>
        /// Maps one reader into two lists, one per type argument, returned as a Pair in the order
        /// T, V. The overloads below with three to seven type arguments do the same into Tuples.
        /// </summary>
        protected Pair<IList<T>, IList<V>> Get<T, V>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, V>();
            }
        }
        
        /// <summary>
        /// Item1 of the result holds the T list and Item7 the Z list, following the order of the
        /// type arguments.
        /// </summary>
        protected Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>, IList<Y>, IList<Z>> Get<T, U, V, W, X, Y, Z>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, U, V, W, X, Y, Z>();
            }
        }
        protected Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>, IList<Y>> Get<T, U, V, W, X, Y>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, U, V, W, X, Y>();
            }
        }

        protected Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>> Get<T, U, V, W, X>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, U, V, W, X>();
            }
        }

        protected Tuple<IList<T>, IList<U>, IList<V>, IList<W>> Get<T, U, V, W>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, U, V, W>();
            }
        }
        
        protected Tuple<IList<T>, IList<U>, IList<V>> Get<T, U, V>(string storedProcedureName, IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T, U, V>();
            }
        }
        /// <summary>
        /// Reads the keyProperty and valueProperty columns of each row by name into a string
        /// dictionary. A DBNull value becomes an empty string through ToString.
        /// </summary>
        protected IDictionary<string, string> Get(string storedProcedureName, IList<Parameter> parameters, string keyProperty, string valueProperty)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            // No rows give an empty dictionary, not null.
            var dictionary = new Dictionary<string, string>();

            using (var reader = _dbManager.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    var key = reader[keyProperty].ToString();
                    var value = reader[valueProperty].ToString();

                    // Keys are compared with the default case-sensitive ordinal comparer. Two rows
                    // keyed "A" throw on the second row, while "A" and "a" are both kept.
                    if (dictionary.ContainsKey(key))
                        throw new InvalidOperationException("Key '" + key + "' is already present in dictionary");

                    dictionary.Add(key, value);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Runs the procedure and lets func turn the reader into a list. It then writes each output
        /// parameter's returned value back into the caller's Parameter objects.
        /// </summary>
        protected IList<T> GetWithOutParameter<T>(string storedProcedureName, ref IList<Parameter> parameters, Func<IDataReader, IList<T>> func)
        {
            var command = _dbManager.GetStoredProcCommand(storedProcedureName);
            command.CommandTimeout = 600;
            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }

            IList<T> result;

            // Output values are read only after the using block closes the reader, because
            // providers such as SqlClient fill output parameters once the reader is closed.
            using (var reader = _dbManager.ExecuteReader(command))
            {
                result = func(reader);
            }

            // Only entries whose Direction is Output are refreshed; InputOutput and ReturnValue
            // parameters keep the values they were sent with. The ref list is never reassigned, so
            // the updates reach the caller through the same Parameter objects.
            foreach (var param in parameters.Where(x => x.Direction.Equals(ParameterDirection.Output)))
            {
                param.Value = _dbManager.GetParameterValue(command, param.ParameterName);
            }

            return result;
        }

        /// <summary>
        /// Here func receives the reader and returns one T. reader.ConvertTo(func) turns that into
        /// the list passed to the main overload, which then copies the output values.
        /// </summary>
        protected IList<T> GetWithOutParameter<T>(string storedProcedureName, ref IList<Parameter> parameters, Func<IDataReader, T> func)
        {
            return GetWithOutParameter<T>(storedProcedureName, ref parameters,reader => reader.ConvertTo(func));
        }

        /// <summary>
        /// Maps rows with ConvertTo&lt;T&gt; and then hands off to the main overload, which copies
        /// the output values back.
        /// </summary>
        protected IList<T> GetWithOutParameter<T>(string storedProcedureName, ref IList<Parameter> parameters)
        {
            return GetWithOutParameter(storedProcedureName, ref parameters,reader => reader.ConvertTo<T>());
        }

        /// <summary>
        /// Runs InsertStoreProcedure and returns the first row mapped to T, or default(T) when no
        /// rows come back; any later rows are ignored.
        /// </summary>
        protected T Insert<T>(IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(InsertStoreProcedure);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                return reader.ConvertTo<T>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Unlike the other execute methods, this one sets no CommandTimeout, so the command keeps
        /// whatever timeout the manager created it with.
        /// </summary>
        protected T InsertOrUpdate<T>(IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(InsertOrUpdateStoreProcedure);
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            using (var reader = _dbManager.ExecuteReader(command))
            {
                // FirstOrDefault returns default(T) when the procedure returns no rows, for
                // example null for a class type.
                return reader.ConvertTo<T>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Runs UpdateStoreProcedure for its side effects only; no rows or output values are read.
        /// </summary>
        protected void Update(IList<Parameter> parameters)
        {
            var command = _dbManager.GetStoredProcCommand(UpdateStoreProcedure);
            command.CommandTimeout = 600;
            if (parameters == null)
                parameters = new List<Parameter>();

            foreach (var param in parameters)
            {
                var dbParam = command.CreateParameter();
                dbParam.Value = param.Value;
                dbParam.ParameterName = param.ParameterName;
                dbParam.Direction = param.Direction;
                dbParam.DbType = param.Type;
                if (param.Size.HasValue)
                    dbParam.Size = param.Size.Value;

                command.Parameters.Add(dbParam);
            }
            _dbManager.ExecuteNonQuery(command);
        }
    }
}
