/*
 * EF Core context that declares no entity sets; LeadTrackerRepository uses its database
 * connection.
 */
using Microsoft.EntityFrameworkCore;

namespace LeadTracker.Data
{
    public class LeadTrackerContext : DbContext
    {
        public LeadTrackerContext(DbContextOptions<LeadTrackerContext> options) : base(options)
        {
        }
    }
}
