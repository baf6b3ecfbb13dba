namespace LeadTracker.Code.Helpers
{
    /// <summary>
    /// Two values read together, such as the two result sets of one stored procedure.
    /// </summary>
    public class Pair<T, V>
    {
        public Pair(T first, V second)
        {
            First = first;
            Second = second;
        }

        public T First { get; }

        public V Second { get; }
    }
}
