// Stand-in for Westwind.Utilities.ValidationErrorCollection, which NuGet does not serve here:
// ApiExceptionFilter only carries it as the type of its Errors, so a plain collection is enough.
using System.Collections.ObjectModel;

namespace Westwind.Utilities
{
    public class ValidationErrorCollection : Collection<object>
    {
    }
}
