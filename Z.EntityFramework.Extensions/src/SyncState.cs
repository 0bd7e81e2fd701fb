/*
 * Tracks a change flag, created and modified times and a DbChangeTracker reference, with a generic
 * subclass that keeps an original and a current value; each property only wraps its internal
 * field.
 */
using System;
internal class SyncState
{
    internal DateTime CreatedTimestamp;
    internal bool HasChanged;
    internal DateTime ModifiedTimestamp;
    internal System.Data.Entity.Infrastructure.DbChangeTracker ChangeRecord;
    /// <summary>
    /// Reads and writes the same field that the Value setter in TypedSyncState sets to true.
    /// </summary>
    public bool IsChanged
    {
      get
      {
        return HasChanged;
      }
      set
      {
        HasChanged = value;
      }
    }
    public System.Data.Entity.Infrastructure.DbChangeTracker Record
    {
      get
      {
        return ChangeRecord;
      }
      set
      {
        ChangeRecord = value;
      }
    }
    public DateTime Modified
    {
      get
      {
        return ModifiedTimestamp;
      }
      set
      {
        ModifiedTimestamp = value;
      }
    }
    public DateTime Created
    {
      get
      {
        return CreatedTimestamp;
      }
      set
      {
        CreatedTimestamp = value;
      }
    }
}
internal class TypedSyncState<T> : SyncState
{
    internal T OriginalValue;
    internal T CurrentValue;
    public T Value
    {
      get
      {
        return CurrentValue;
      }
      // Any assignment through Value sets HasChanged, even when the new value equals the old one;
      // the Original setter leaves the flag untouched.
      set
      {
        HasChanged = true;
        CurrentValue = value;
      }
    }
    public T Original
    {
      get
      {
        return OriginalValue;
      }
      set
      {
        OriginalValue = value;
      }
    }
}
