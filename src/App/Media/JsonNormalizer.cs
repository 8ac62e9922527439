/*
 * Decides whether two parsed JSON query results are equal regardless of object key order, by
 * rebuilding both into a canonical form and comparing their serialized text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using App.Sharing;

namespace App.Media
{
    internal static class JsonNormalizer
    {
        /// <summary>
        /// Recursively copies each Dictionary&lt;string, object&gt; into an ordinal
        /// SortedDictionary and any other non-string sequence into an array; strings and scalars
        /// are returned as they are.
        /// </summary>
        private static object Canonical(object value)
        {
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                var result = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var item in dictionary) result.Add(item.Key, Canonical(item.Value));
                return result;
            }
            var list = value as IEnumerable;
            if (list != null && !(value is string)) return list.Cast<object>().Select(Canonical).ToArray();
            return value;
        }

        internal static bool SameQueryResult(Dictionary<string, object> previous, Dictionary<string, object> current)
        {
            // False when either side is null, or when previous has an empty provider_id or
            // share_identity.
            if (previous == null || current == null || string.IsNullOrEmpty(JsonHelper.Required(previous, "provider_id")) || string.IsNullOrEmpty(JsonHelper.Required(previous, "share_identity"))) return false;
            // Key order is erased first, so {"b":1,"a":2} and {"a":2,"b":1} serialize identically;
            // array element order still counts.
            return JsonHelper.Serialize(Canonical(previous)) == JsonHelper.Serialize(Canonical(current));
        }
    }
}
