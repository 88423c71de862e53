// A stand-in for the maker's update library and its update service, which can't be had here: it keeps the
// language for its prompts and the window they would belong to, and offers no update.
using System.Windows;

namespace ObleVo.Updates;

public static class UpdateText
{
    private static string language = "en";
    public static void Set(string language) => UpdateText.language = language;
}

public static class Updater
{
    private static Window? owner;
    /// <summary>There is no update service to ask, so no update is ever offered.</summary>
    public static void Initialize(Window owner) => Updater.owner = owner;
}
