// Stand-in for the Path of Valheiman plug-in: its equipment API over a layout of its own,
// where the bottom row of the player's inventory holds equipment cells and the rows above are backpack.
using BepInEx;

namespace Valheiman.Api
{
    public static class Pov
    {
        public static bool Has(string capability) => Equipment.On && capability == "equipment.cells";
    }

    public static class Equipment
    {
        public static bool On;

        public static int BackpackRows(Player player) => player.GetInventory().GetHeight() - 1;

        public static bool IsCellPosition(Player player, Vector2i position) => position.y >= BackpackRows(player);
    }

    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        private void Awake() => Equipment.On = true;

        private void OnDestroy() => Equipment.On = false;
    }
}
