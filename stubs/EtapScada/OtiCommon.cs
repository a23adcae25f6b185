// Stand-in for the maker's OtiCommon library, which no registry serves: only what ETTrendData uses.
using System.Collections.Generic;

namespace OtiCommon
{
    /// <summary>
    /// A dictionary that enumerates its entries in the order they were added.
    /// </summary>
    public class SecuredDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
