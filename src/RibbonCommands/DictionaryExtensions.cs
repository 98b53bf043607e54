namespace RibbonCommands;

/// <summary>Convenience extensions for the most common dictionary lookup pattern.</summary>
internal static class DictionaryExtensions
{
    /// <summary>
    /// Returns defaultValue only when the key is absent; a present key mapped to null or default
    /// still returns that stored value.
    /// </summary>
    public static tValue? GetValueOrDefault<tKey, tValue>(this global::System.Collections.Generic.IDictionary<tKey, tValue> dictionary, tKey key, tValue? defaultValue = default)
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            return defaultValue;
        }
        return value;
    }
}
