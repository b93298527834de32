/*
 * Gives the pin toggle's name and its default of on, plus help and state texts that each pick one
 * of two strings from the pinned flag.
 */
namespace Priderel.Core;

public static class PanelPin
{
    public const bool Default = true;

    public const string Name = "Hoia paneel peal";

    public static string Help(bool pinned) => !pinned
        ? "Paneel läheb teiste akende taha. Klõpsa, et hoida teda alati peal."
        : "Paneel on alati teiste akende peal. Klõpsa, et ta läheks teise akna taha, kui sellele klõpsad.";

    public static string State(bool pinned) => !pinned ? "väljas" : "sees";
}
