/*
 * Holds two fixed GUID values, one named for mean bit rate and one for maximum bit rate.
 */
namespace Priderel.Windows.Editing;

internal static class ZoomGuids
{
    public static readonly Guid MeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid MaxBitRate = new Guid("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
}
