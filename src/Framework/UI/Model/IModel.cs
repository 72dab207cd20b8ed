/*
 * Hands back a type's entities untyped; UserIndex casts them to dynamic.
 */
using DataRepositoryShared;
using System.Collections;

namespace ALNEVIO.JaldaVia.Framework.UI.Model
{
    public interface IModel
    {
        IEnumerable GetItems(RSEntityTypes entityType, bool includeInactive);
    }
}
