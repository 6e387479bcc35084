// Plays the loader and the game, with the stand-ins in stubs/, around the plugin.
using BepInEx;
using HammerCraftingMaterials;
using UnityEngine;
using UnityEngine.EventSystems;

Scene.New();
ItemDrop wood = Scene.Item("$item_wood", "Wood");
ItemDrop stone = Scene.Item("$item_stone", "Stone");
Scene.Chest(2, (wood, 4), (stone, 2));
Scene.Chest(8, (wood, 20), (stone, 10));
// Not searched: beyond the default radius of 10 m, and private to another player.
Scene.Chest(15, (wood, 50), (stone, 50));
Scene.Chest(1, (wood, 50), (stone, 50)).m_private = true;
Scene.Piece("$piece_stonetable", (wood, 10), (stone, 5));
Scene.Piece("$piece_bench", (wood, 2));
Inventory inventory = Player.m_localPlayer.GetInventory();
Scene.Add(inventory, wood, 4);
HammerCraftingMaterialsPlugin plugin = Scene.Load();

Console.WriteLine("Right-click, build menu closed:");
Scene.Frame(plugin, Scene.Icon(0));
Hud.instance.TogglePieceSelection();
foreach (bool shift in new[] { false, true })
{
    Console.WriteLine((shift ? "Shift+right" : "Right") + "-click on the stone table:");
    Scene.Frame(plugin, Scene.Icon(0), shift);
    Console.WriteLine("Inventory: " + string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_stack}x {i.m_shared.m_name}")));
}
plugin.SendMessage("OnDestroy");

// The scene helpers, public for the tests.
public static class Scene
{
    public static PieceTable Table;

    // The local player holding the hammer, and the HUD.
    public static void New()
    {
        GameObject.s_scene.Clear();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.SetPlaceMode(Table = new PieceTable());
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Hud").AddComponent<MessageHud>().gameObject.AddComponent<Hud>();
    }

    public static HammerCraftingMaterialsPlugin Load() =>
        new GameObject("BepInEx_Manager").AddComponent<HammerCraftingMaterialsPlugin>();

    // An item prefab, named as its token translates.
    public static ItemDrop Item(string token, string name, int maxStackSize = 50)
    {
        var item = new GameObject(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = token;
        item.m_itemData.m_shared.m_maxStackSize = maxStackSize;
        Localization.instance.m_translations[token] = name;
        return item;
    }

    public static void Add(Inventory inventory, ItemDrop item, int amount) =>
        inventory.AddItem(item.gameObject.name, amount, 1, 0, 0, "");

    // A chest this many meters from the player.
    public static Container Chest(float distance, params (ItemDrop, int)[] items)
    {
        var chest = new GameObject("Chest");
        chest.transform.position = new Vector3(distance, 0, 0);
        chest.AddComponent<Collider>();
        var container = chest.AddComponent<Container>();
        foreach (var (item, amount) in items)
            Add(container.GetInventory(), item, amount);
        return container;
    }

    // A piece in the hammer's selected category.
    public static Piece Piece(string token, params (ItemDrop item, int amount)[] resources)
    {
        var piece = new GameObject(token).AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.item, m_amount = r.amount }).ToArray();
        Table.m_pieces.Add(piece);
        return piece;
    }

    // The centre of the build menu's icon at this index.
    public static Vector3 Icon(int index) => new(index * 64 + 32, 32, 0);

    // The input, then the HUD's Update and the plugin's.
    public static void Frame(BaseUnityPlugin plugin, Vector3? rightClick = null, bool shift = false)
    {
        Input.s_pressed.Clear();
        Input.mousePosition = rightClick ?? default;
        if (rightClick != null) Input.s_pressed.Add(1);
        if (shift) Input.s_pressed.Add(KeyCode.LeftShift);
        Hud.instance.SendMessage("Update");
        plugin.SendMessage("Update");
    }
}
