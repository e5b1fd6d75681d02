using System;
using System.Collections.Generic;

namespace RE4Company;

// Values edited in the pause menu but not yet saved.
public sealed class BindingEdits
{
    readonly Dictionary<string,string> values=new();

    public void Set(string id,string value)=>values[id]=value;

    /// <summary>
    /// A pending edit wins over the configured value.
    /// </summary>
    public string Value(string id,string configured)
        =>values.TryGetValue(id,out string value)?value:configured;

    /// <summary>
    /// Defaults become pending edits and are written only on Commit.
    /// </summary>
    public void Reset(IEnumerable<KeyValuePair<string,string>> defaults)
    {
        values.Clear();
        foreach(var pair in defaults)values[pair.Key]=pair.Value;
    }

    // Copies every pending value through the supplied config writer.
    public void Commit(Action<string,string> save)
    {
        // If save throws partway through, the values are not cleared and stay pending.
        foreach(var pair in values)save(pair.Key,pair.Value);
        values.Clear();
    }

    public void Clear()=>values.Clear();
}
