using Store;

namespace Priderel.Windows.Licensing;

/// <summary>The features that come with Pro.</summary>
public enum ProFeature { PictureSeries, Schedule, DualCamera, SeparateTracks, Captions, MultiSource, HighQuality, Redaction }

/// <summary>Every Pro feature comes with the one Pro add-on: open only while the store says it is owned.</summary>
public static class ProAccess
{
    const string ProAddOn = "pro";

    public static bool Allows(ProFeature feature) => StoreAddOns.IsOwned(ProAddOn);
}
