// Stand-in for the game's attribute trees (Vintagestory.API.Datastructures): typed values under string keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// <summary>A plain typed value.</summary>
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override bool Equals(object obj) => obj is ScalarAttribute<T> o && Equals(value, o.value);
        public override int GetHashCode() => value?.GetHashCode() ?? 0;
        public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
    public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int v) : base(v) { } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute(long v) : base(v) { } }
    public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute(float v) : base(v) { } }
    public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute(double v) : base(v) { } }
    public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute(bool v) : base(v) { } }
    public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string v) : base(v) { } }

    public abstract class ArrayAttribute<T>
    {
        public T[] value;
        public object GetValue() => value;
        public override bool Equals(object obj) => obj is ArrayAttribute<T> o && value != null && o.value != null && value.SequenceEqual(o.value);
        public override int GetHashCode() => value?.Length ?? 0;
    }

    public class FloatArrayAttribute : ArrayAttribute<float>, IAttribute
    {
        public FloatArrayAttribute(float[] value) { this.value = value; }
        public IAttribute Clone() => new FloatArrayAttribute((float[])value?.Clone());
    }

    /// <summary>Holds an item stack inside a tree (inventories are saved this way).</summary>
    public class ItemstackAttribute : IAttribute
    {
        public ItemStack value;
        public ItemstackAttribute(ItemStack value) { this.value = value; }
        public object GetValue() => value;
        public IAttribute Clone() => new ItemstackAttribute(value?.Clone());
        public override bool Equals(object obj) => obj is ItemstackAttribute o && (value == null ? o.value == null : value.StackSize == o.value?.StackSize && value.Equals(null, o.value));
        public override int GetHashCode() => 0;
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        void SetFloat(string key, float value);
        float GetFloat(string key, float defaultValue = 0);
        void SetLong(string key, long value);
        long GetLong(string key, long defaultValue = 0);
        void SetDouble(string key, double value);
        double GetDouble(string key, double defaultValue = 0);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        new ITreeAttribute Clone();
        void SetItemstack(string key, ItemStack value);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> values = new();

        public virtual IAttribute this[string key]
        {
            get => values.TryGetValue(key, out var v) ? v : null;
            set { values[key] = value; }
        }
        public int Count => values.Count;
        public bool HasAttribute(string key) => values.ContainsKey(key);
        public virtual void RemoveAttribute(string key) => values.Remove(key);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute t) return t;
            var n = new TreeAttribute();
            this[key] = n;
            return n;
        }

        // Numbers are read whatever number type they were stored as, as the game's trees do.
        double? Num(string key) => this[key]?.GetValue() switch
        {
            int i => i, long l => l, float f => f, double d => d, _ => null
        };

        public void SetString(string key, string value) => this[key] = new StringAttribute(value);
        public string GetString(string key, string defaultValue = null) => this[key]?.GetValue() as string ?? defaultValue;
        public void SetFloat(string key, float value) => this[key] = new FloatAttribute(value);
        public float GetFloat(string key, float defaultValue = 0) => (float?)Num(key) ?? defaultValue;
        public void SetLong(string key, long value) => this[key] = new LongAttribute(value);
        public long GetLong(string key, long defaultValue = 0) => Num(key) is double d ? (long)d : defaultValue;
        public void SetDouble(string key, double value) => this[key] = new DoubleAttribute(value);
        public double GetDouble(string key, double defaultValue = 0) => Num(key) ?? defaultValue;
        public void SetInt(string key, int value) => this[key] = new IntAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => Num(key) is double d ? (int)d : defaultValue;
        public void SetBool(string key, bool value) => this[key] = new BoolAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => this[key]?.GetValue() is bool b ? b : defaultValue;
        public void SetItemstack(string key, ItemStack value) => this[key] = new ItemstackAttribute(value);
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => (this[key] as ItemstackAttribute)?.value ?? defaultValue;

        public object GetValue() => this;
        IAttribute IAttribute.Clone() => Clone();
        public virtual ITreeAttribute Clone()
        {
            var t = new TreeAttribute();
            foreach (var kv in values) t.values[kv.Key] = kv.Value?.Clone();
            return t;
        }

        /// <summary>Copies every value of the other tree into this one, replacing what was here.</summary>
        public void ReplaceWith(ITreeAttribute other)
        {
            values.Clear();
            if (other != null) foreach (var kv in other) values[kv.Key] = kv.Value?.Clone();
        }

        /// <summary>Value equality, leaving out the given top-level keys.</summary>
        public bool Equals(ITreeAttribute other, params string[] ignoredKeys)
        {
            if (other == null) return false;
            var mine = values.Where(kv => !ignoredKeys.Contains(kv.Key)).ToList();
            var theirs = other.Where(kv => !ignoredKeys.Contains(kv.Key)).ToList();
            if (mine.Count != theirs.Count) return false;
            foreach (var kv in mine)
            {
                var o = other[kv.Key];
                if (kv.Value is TreeAttribute ta) { if (o is not ITreeAttribute ot || !ta.Equals(ot)) return false; }
                else if (!Equals(kv.Value, o)) return false;
            }
            return true;
        }
        public override bool Equals(object obj) => obj is ITreeAttribute t && Equals(t, Array.Empty<string>());
        public override int GetHashCode() => values.Count;

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "{" + string.Join(", ", values.Select(kv => kv.Key + ": " + kv.Value)) + "}";
    }

    /// <summary>A tree whose changes are sent to the other side when a path is marked dirty.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        /// <summary>Set by MarkPathDirty; the stand-in game copies the tree to the client and clears it.</summary>
        public bool Dirty;
        /// <summary>
        /// The path argument is ignored and only the single Dirty flag is set. The game's
        /// SyncedTreeAttribute records the marked path so that only the changed part is sent.
        /// </summary>
        public void MarkPathDirty(string path) => Dirty = true;
        /// <summary>Setting or removing a top-level value marks it dirty; a change inside a nested tree needs MarkPathDirty.</summary>
        public override IAttribute this[string key] { get => base[key]; set { base[key] = value; Dirty = true; } }
        public override void RemoveAttribute(string key) { Dirty |= HasAttribute(key); base.RemoveAttribute(key); }
        public override ITreeAttribute Clone()
        {
            var t = new SyncedTreeAttribute();
            t.ReplaceWith(this);
            return t;
        }
    }
}
