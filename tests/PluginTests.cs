/*
 * Drives the plugin through the Scene helpers and checks what it does. The constructor gives each
 * test a fresh temporary folder, sends the console to m_log, and builds a scene with wood, stone
 * and a table that needs 10 wood and 5 stone. It then loads the plugin and opens the build menu.
 * Tests either run frames with simulated clicks or call PullLogic directly, then check inventory
 * counts, each chest's m_savedItems (null while that chest was never saved) and the logged text.
 * Dispose sends OnDestroy, which, as OnDestroyUnpatches shows, leaves no icons tagged, so a later
 * scene starts without them.
 */
using HammerCraftingMaterials;
using UnityEngine;
using Xunit;

// One class, which runs its tests one at a time, as they share the scene and the patches.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Returned both when the chests in range are empty and when nothing they hold fits the
    /// inventory.
    /// </summary>
    private const string NoneFound = "None of the required materials were found in nearby chests.";
    private StringWriter m_log = new();
    private ItemDrop m_wood, m_stone;
    private Piece m_table;
    private Inventory m_inventory;
    private HammerCraftingMaterialsPlugin m_plugin;

    public PluginTests()
    {
        // A folder of its own, where the plugin writes and binds the default radius.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // Set before Scene.Load, so the plugin's load message and every later log and HUD line
        // land in m_log.
        Console.SetOut(m_log);
        Scene.New();
        m_wood = Scene.Item("$item_wood", "Wood");
        m_stone = Scene.Item("$item_stone", "Stone");
        m_table = Scene.Piece("$piece_table", (m_wood, 10), (m_stone, 5));
        m_inventory = Player.m_localPlayer.GetInventory();
        m_plugin = Scene.Load();
        Hud.instance.TogglePieceSelection();
    }

    public void Dispose() => m_plugin.SendMessage("OnDestroy");

    /// <summary>
    /// Passes quality -1, which the stub ignores anyway, so every stack with the item's shared name
    /// counts.
    /// </summary>
    private int Count(ItemDrop item, Inventory inventory = null) => (inventory ?? m_inventory).CountItems(item.m_itemData.m_shared.m_name, -1, true);

    /// <summary>
    /// Calls the pull logic directly, without a click or the build menu.
    /// </summary>
    private static string Pull(Piece piece, bool forcePull = false) => PullLogic.PullMaterialsForPiece(piece, Player.m_localPlayer, forcePull);

    // The pieces that the icons carry.
    private static List<Piece> Tagged() =>
        GameObject.s_scene.Where(o => o.activeSelf).Select(o => o.GetComponent<PieceIconReference>()?.Piece).OfType<Piece>().ToList();

    [Fact]
    public void LoadBindsTheRadiusAndPatches()
    {
        string config = "BepInEx/config/jalvalix.hammercraftingmaterials.cfg";
        Assert.Contains("ChestSearchRadius = 10", File.ReadAllText(config));
        Assert.Contains("HammerCraftingMaterials v1.1.2 loaded! Search radius: 10m", m_log.ToString());

        // Destroys the first instance before the second loads, so the earlier patches are removed
        // first.
        m_plugin.SendMessage("OnDestroy");
        // The stub's Bind finds this key line and uses 4.5 instead of writing the default.
        File.WriteAllText(config, "[General]\nChestSearchRadius = 4.5\n");
        m_plugin = Scene.Load();
        Assert.Contains("Search radius: 4.5m", m_log.ToString());
        // A frame with no click still runs the HUD's Update, and the icon it builds is tagged with
        // the table.
        Scene.Frame(m_plugin);
        Assert.Equal([m_table], Tagged());
    }

    [Fact]
    public void RefreshTagsTheIconsWithTheSelectedPieces()
    {
        Piece bench = Scene.Piece("$piece_bench");
        Scene.Frame(m_plugin);
        Assert.Equal([m_table, bench], Tagged());

        // Another category, with the bench alone.
        Scene.Table.m_pieces.Remove(m_table);
        Scene.Frame(m_plugin);
        Assert.Equal([bench], Tagged());
    }

    [Fact]
    public void RightClickPullsWhatIsMissing()
    {
        Scene.Add(m_inventory, m_wood, 4);
        Container near = Scene.Chest(2, (m_wood, 4), (m_stone, 2));
        Container further = Scene.Chest(8, (m_wood, 20), (m_stone, 10));
        Container unneeded = Scene.Chest(9, (m_wood, 20));

        // Clicks off the icons, or on them with the menu closed, pull nothing.
        Scene.Frame(m_plugin, Scene.Icon(9));
        Hud.instance.TogglePieceSelection();
        Scene.Frame(m_plugin, Scene.Icon(0));
        Assert.Equal(4, Count(m_wood));

        Hud.instance.TogglePieceSelection();
        Scene.Frame(m_plugin, Scene.Icon(0));
        // The table lacks 6 wood and 5 stone. The near chest gives its 4 wood and 2 stone, and the
        // further chest gives the other 2 wood and 3 stone, leaving it 18 and 7. The unneeded
        // chest gives nothing, so it is never saved.
        Assert.Equal(10, Count(m_wood));
        Assert.Equal(5, Count(m_stone));
        Assert.Equal("", near.m_savedItems);
        Assert.Equal("18x $item_wood, 7x $item_stone", further.m_savedItems);
        Assert.Null(unneeded.m_savedItems);
        Assert.Contains("[HCM] Pulled: 6x Wood, 5x Stone", m_log.ToString());
        Assert.Contains("[TopLeft] Pulled: 6x Wood, 5x Stone", m_log.ToString());
    }

    [Fact]
    public void ShiftRightClickPullsTheFullAmounts()
    {
        Scene.Add(m_inventory, m_wood, 10);
        Scene.Add(m_inventory, m_stone, 5);
        Scene.Chest(2, (m_wood, 20), (m_stone, 10));
        // The inventory already holds the full 10 wood and 5 stone, but a force pull takes those
        // amounts again, giving 20 and 10.
        Scene.Frame(m_plugin, Scene.Icon(0), shift: true);
        Assert.Equal(20, Count(m_wood));
        Assert.Equal(10, Count(m_stone));
        Assert.Contains("[TopLeft] Force pulled: 10x Wood, 5x Stone", m_log.ToString());
    }

    [Fact]
    public void OnDestroyUnpatches()
    {
        m_plugin.SendMessage("OnDestroy");
        Scene.Frame(m_plugin);
        Assert.Empty(Tagged());
    }

    [Fact]
    public void PullSearchesEachAccessibleChestInRangeOnceAndAnswersEachOutcome()
    {
        Assert.Equal("$piece_bench has no material requirements.", Pull(Scene.Piece("$piece_bench")));
        // Beyond the radius, private to another player, or on a Player object: not searched.
        Scene.Chest(11);
        // m_owner is left at 0, while the stub's player ID is 1, so access is refused.
        Scene.Chest(1).m_private = true;
        Scene.Chest(1).gameObject.AddComponent<Player>();
        Assert.Equal("No accessible chests found nearby.", Pull(m_table));

        Container chest = Scene.Chest(2);
        // The lid sits at the origin, so it is in range as well, yet the chest is listed only
        // once.
        new GameObject("Lid").AddComponent<Collider>().transform.parent = chest.transform;
        Assert.Equal([chest], PullLogic.GetNearbyContainers(default, 10));
        Scene.Add(m_inventory, m_wood, 10);
        Scene.Add(m_inventory, m_stone, 5);
        Assert.Equal("You already have all required materials!", Pull(m_table));

        m_inventory.RemoveItem("$item_stone", 5, -1, true);
        // Now 5 stone are missing, but the only chest in range is empty.
        Assert.Equal(NoneFound, Pull(m_table));

        // A partial force pull is labelled "Pulled", and still asks for the full amounts.
        Scene.Add(chest.GetInventory(), m_stone, 3);
        // The force pull asks for the full 10 wood and 5 stone, gets 3 stone, and 2 stone stay
        // missing.
        Assert.Equal("Pulled: 3x Stone | Still missing: 10x Wood, 2x Stone", Pull(m_table, true));
    }

    [Fact]
    public void ItemsThatDoNotFitStayInTheChest()
    {
        // A stack size of 1 makes each resin take a slot of its own.
        ItemDrop resin = Scene.Item("$item_resin", "Resin", 1);
        Piece torch = Scene.Piece("$piece_torch", (resin, 10));
        Scene.Add(m_inventory, resin, 8);
        Container chest = Scene.Chest(2, (resin, 5));

        // A full inventory passes the chest over.
        Assert.Equal(NoneFound, Pull(torch));
        Assert.Null(chest.m_savedItems);

        // One free slot takes 1 of the 3 missing, so AddItem adds none and they go back.
        m_inventory.RemoveItem("$item_resin", 1, -1, true);
        Assert.Equal(NoneFound, Pull(torch));
        Assert.Equal(5, Count(resin, chest.GetInventory()));
    }
}
