/*
 * Answers whether the current principal may use a given model description.
 */
using Recar2.Models;

namespace Recar2
{
    public interface IModelPrincipal
    {
        bool HasPermissionFor(ModelDescription modelDescription);
    }
}
