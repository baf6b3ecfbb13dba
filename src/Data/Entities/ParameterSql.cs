/*
 * Same parameter description as Parameter but typed with SqlDbType, for the Repository methods
 * that build SqlCommand directly.
 */
using System.Data;

namespace LeadTracker.Data.Entities
{
    public class ParameterSql
    {
        public ParameterDirection Direction { get; set; }
        public string ParameterName { get; set; }

        public int? Size { get; set; }

        public SqlDbType Type { get; set; }

        public object Value { get; set; }
    }
}
