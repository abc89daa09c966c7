// Stand-in for the vvvv host's plug-in interfaces (VVVV.PluginInterfaces.V1 and V2, VVVV.Utils.Streams):
// only the members the node calls. Spread<T> is what the host's part gives to every pin.
using System;
using System.Collections.Generic;
using VVVV.Utils.Streams;

namespace VVVV.Utils.Streams
{
    public interface IFlushable
    {
        void Flush(bool force = false);
    }
}

namespace VVVV.PluginInterfaces.V1
{
    public interface IPluginEvaluate
    {
        void Evaluate(int spreadMax);
    }
}

namespace VVVV.PluginInterfaces.V2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Help { get; set; }
        public string Tags { get; set; }
    }

    public abstract class PinAttribute : Attribute
    {
        protected PinAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsSingle { get; set; }
        public bool IsBang { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InputAttribute : PinAttribute
    {
        public InputAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OutputAttribute : PinAttribute
    {
        public OutputAttribute(string name) : base(name) { }
    }

    public interface ISpread<T> : IFlushable
    {
        T this[int index] { get; set; }
        int SliceCount { get; set; }
    }

    public interface IDiffSpread<T> : ISpread<T>
    {
        bool IsChanged { get; }
    }

    /// <summary>
    /// A pin's slices. The indexer is cyclic: index i is slice i modulo SliceCount, negative too.
    /// A new spread counts as changed; Flush clears that.
    /// </summary>
    public class Spread<T> : IDiffSpread<T>
    {
        private readonly List<T> FSlices;

        public Spread(params T[] slices)
        {
            FSlices = new List<T>(slices);
            IsChanged = true;
        }

        public bool IsChanged { get; private set; }

        public int SliceCount
        {
            get { return FSlices.Count; }
            set
            {
                if (value == FSlices.Count) return;
                if (value < FSlices.Count) FSlices.RemoveRange(value, FSlices.Count - value);
                else FSlices.AddRange(new T[value - FSlices.Count]);
                IsChanged = true;
            }
        }

        public T this[int index]
        {
            get { return FSlices[Wrap(index)]; }
            set
            {
                int i = Wrap(index);
                if (EqualityComparer<T>.Default.Equals(FSlices[i], value)) return;
                FSlices[i] = value;
                IsChanged = true;
            }
        }

        private int Wrap(int index)
        {
            int count = FSlices.Count;
            return (index % count + count) % count;
        }

        /// <summary>
        /// Flush ignores force and only clears IsChanged; in vvvv, flushing an output spread is
        /// what passes its slices to the host, while here the slices never leave the spread.
        /// </summary>
        public void Flush(bool force = false)
        {
            IsChanged = false;
        }
    }

    public static class SpreadExtensions
    {
        /// <summary>
        /// Keeps the existing slices, disposes the removed ones and makes the new ones with create.
        /// </summary>
        public static void ResizeAndDispose<T>(this ISpread<T> spread, int sliceCount, Func<int, T> create) where T : IDisposable
        {
            int oldCount = spread.SliceCount;
            for (int i = sliceCount; i < oldCount; i++) spread[i]?.Dispose();
            spread.SliceCount = sliceCount;
            for (int i = oldCount; i < sliceCount; i++) spread[i] = create(i);
        }

        public static void ResizeAndDispose<T>(this ISpread<T> spread, int sliceCount, Func<T> create) where T : IDisposable
        {
            spread.ResizeAndDispose(sliceCount, slice => create());
        }
    }
}
