namespace LeadTracker.Data.Repositories
{
    /// <summary>
    /// Marks a stored-procedure repository; Repository's members are all protected, so it declares none.
    /// </summary>
    public interface IRepository
    {
    }
}
