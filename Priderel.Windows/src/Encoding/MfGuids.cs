/*
 * Holds attribute-key GUIDs and constants for the encoding code, plus Pack, which joins two 32-bit
 * values into one 64-bit attribute value.
 */
namespace Priderel.Windows.Encoding;

using Vortice.MediaFoundation;

internal static class MfGuids
{
  public	static readonly Guid PresentationDuration =
    new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
  public	static readonly Guid GopSize =
    new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
  public	static readonly Guid RateControlMode =
    new("1c0608e9-370c-4710-8a58-cb6181c42423");
  public	static readonly Guid LowLatencyMode =
    new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
  public	static readonly Guid BPictureCount =
    new("8d390aac-dc5c-4200-b57f-814d04babab2");
  public	static readonly Guid Mpeg2Profile =
    new("ad76a80b-2d5c-4e0b-b375-64e520137036");

  public	const uint UnconstrainedVbr    = 2;
  public	const uint H264ProfileHigh     = 100;
  public	const uint ProgressiveInterlace = (uint)VideoInterlaceMode.Progressive;

  /// <summary>
  /// high fills the upper 32 bits: Pack(1920, 1080) is 1920·2^32 + 1080 = 8246337209400, the form
  /// Type uses for frame size and rate.
  /// </summary>
  public	static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;
}
