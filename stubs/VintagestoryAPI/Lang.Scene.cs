/*
 * Stand-in for the game's API (VintagestoryAPI): Lang, the game's translations. Only the locale the
 * player chose is here; the game stand-in sets it from its settings.
 */
namespace Vintagestory.API.Config
{
    public static partial class Lang
    {
        /// <summary>The code of the language the game shows, such as "en" or "de".</summary>
        public static string CurrentLocale { get; set; } = "en";
    }
}
