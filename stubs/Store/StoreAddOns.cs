// Stand-in for the app store's add-on licences, an outside service: nothing is ever owned here.
namespace Store;

/// <summary>Which of the app's add-ons the signed-in user owns.</summary>
public static class StoreAddOns
{
    public static bool IsOwned(string addOn) => false;
}
