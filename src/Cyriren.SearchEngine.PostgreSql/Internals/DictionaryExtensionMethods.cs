/*
 * Adds GetOrAdd and TryRemove helpers to any IDictionary. They take no lock, so concurrent callers
 * must synchronize around them.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine;

internal static class DictionaryExtensionMethods
{
    public static VALUE GetOrAdd<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key, Func<KEY, VALUE> factory)
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = factory(key);
            dictionary.Add(key, value);
        }
        return value;
    }

    /// <summary>
    /// Returns false without calling Remove when the key is absent.
    /// </summary>
    public static bool TryRemove<KEY, VALUE>(this IDictionary<KEY, VALUE> dictionary, KEY key)
    {
        if (!dictionary.ContainsKey(key)) return false;
        dictionary.Remove(key);
        return true;
    }
}
