/*
 * Builds a dictionary keyed by a selector and throws when two items share a key, instead of
 * overwriting or skipping the second item.
 */
using System;
using Z.EntityFramework.Extensions;
using System.Collections.Generic;

static class IndexBuilder {
    internal static Dictionary<TKey, TSource> ToDictionaryUnique<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, string dictionaryId) {
        var dictionary = new Dictionary<TKey, TSource>();
        foreach (var item in source) {
            TKey key = keySelector(item);
            // The message carries the dictionary ID, the key and the item, so a failure can be
            // traced to the source that produced the duplicate.
            if (dictionary.ContainsKey(key)) throw new Exception("Oops! An error occurred when reading your model. A duplicate key has been found when adding value to a dictionary. Please report the issue to our support team: info@support-desk.example" + ";Dictionary ID=" + dictionaryId + ";Key=" + key + ";Value=" + item);
            dictionary.Add(keySelector(item), item);
        }

        return dictionary;
    }
}
