/*
 * Declares database access: running SQL text or DbCommand objects for no result, a typed scalar or
 * a data reader, building stored-procedure commands, reading parameters, and transaction calls.
 */
using System.Data;
using System.Data.Common;

namespace LeadTracker.Data
{
    public interface IDbManager
    {
        // Execute non SP commands
        void ExecuteNonQuery(CommandType commandType, string commandText);
        void ExecuteNonQuery(DbCommand command);
        T ExecuteScalar<T>(DbCommand command);
        IDataReader ExecuteReader(CommandType commandType, string commandText);
        IDataReader ExecuteReader(DbCommand command);
        /// <summary>
        /// The returned command can be passed to the DbCommand overloads and to GetParameterValue.
        /// </summary>
        DbCommand GetStoredProcCommand(string storedProcedureName);
        object GetParameterValue(DbCommand command, string parameterName);
        string GetConnectionString();

        void OpenTransaction();
        void Commit();
        void Rollback();
    }
}
