namespace Priderel.Core;

/// <summary>
/// Repairs a video file whose container is intact but whose compressed data cannot be decoded by
/// recovering the video stream's parameters and data from a foreign file of the same stream.
/// </summary>
public static partial class ForeignRepair
{
    /// <summary>One frame's sample: its offset and length in the file, and whether it is a key
    /// frame.</summary>
    public readonly record struct FrameRef(long Offset, long Length, bool Key);

    /// <summary>Maps a presentation time to the reference frame shown there, at 30 slots per second
    /// after a delay of DelaySlots slots.</summary>
    public sealed class ProbeLayout(int[] frameAtSlot, int delaySlots)
    {
        public int DelaySlots { get; } = delaySlots;

        /// <summary>The reference frame that a picture presented at the given decode time (100 ns
        /// clock) carries, or null when the stream has no frame there.</summary>
        public int? FrameAt(long time100ns)
        {
            // Slot = time x 30/s - DelaySlots, rounded to integers.
            var slot = (int)Math.Round(time100ns * 30 / 1e7) - DelaySlots;

            // A slot before the delay comes out negative, and one past the table is out of range;
            // both give null. Example: 1 s is 10,000,000 units, so 30 slots, minus DelaySlots 2
            // gives slot 28.
            return slot >= 0 && slot < frameAtSlot.Length ? frameAtSlot[slot] : null;
        }
    }

    internal sealed partial record SizeFound
    {
        /// <summary>
        /// Tuple deconstruction binds by position, so changing this order silently swaps the
        /// same-typed Width and Height, or Seconds and Decodes.
        /// </summary>
        public void Deconstruct(out ParamSets Params, out byte[] Entry, out int Width, out int Height, out double Seconds, out int Decodes, out bool CropKnown)
        {
            Params = this.Params;
            Entry = this.Entry;
            Width = this.Width;
            Height = this.Height;
            Seconds = this.Seconds;
            Decodes = this.Decodes;
            CropKnown = this.CropKnown;
        }
    }
}
