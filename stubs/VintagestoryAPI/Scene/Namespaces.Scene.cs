/* Stand-in for the game's API: a namespace the add-on imports but takes nothing from. A namespace
 * exists in an assembly only through a type, hence the empty one. */
namespace Vintagestory.API.Util
{
    /// <summary>The game's string helpers; the add-on calls none.</summary>
    public static partial class StringUtil { }
}
