// Stand-in for the game's classes that the plugin uses, and what a host needs to set a scene up.
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Hud : MonoBehaviour
{
    private class PieceIconData
    {
        public GameObject m_go;
    }

    public static Hud instance;
    private GameObject m_pieceSelectionWindow;
    private List<PieceIconData> m_pieceIcons = new();

    private void Awake()
    {
        instance = this;
        m_pieceSelectionWindow = UI(gameObject, 0, 640);
        m_pieceSelectionWindow.SetActive(false);
    }

    private static GameObject UI(GameObject parent, float x, float width)
    {
        var ui = new GameObject("UI");
        ui.transform.parent = parent.transform;
        var rect = ui.AddComponent<RectTransform>();
        (rect.x, rect.width, rect.height) = (x, width, 64);
        return ui;
    }

    public void TogglePieceSelection() => m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);

    // Refreshes the open build menu each frame.
    private void Update()
    {
        if (m_pieceSelectionWindow.activeSelf) UpdatePieceList();
    }

    // An icon with an image for each piece of the selected category; icons beyond them are hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceList()
    {
        List<Piece> pieces = Player.m_localPlayer.m_buildPieces.GetPiecesInSelectedCategory();
        for (int i = m_pieceIcons.Count; i < pieces.Count; i++)
        {
            GameObject icon = UI(m_pieceSelectionWindow, i * 64, 64);
            UI(icon, i * 64, 64);
            m_pieceIcons.Add(new PieceIconData { m_go = icon });
        }
        for (int i = 0; i < m_pieceIcons.Count; i++)
            m_pieceIcons[i].m_go.SetActive(i < pieces.Count);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal PieceTable m_buildPieces;
    /// <summary>
    /// Eight slots here, where the game's player inventory is an 8 by 4 grid.
    /// </summary>
    private Inventory m_inventory = new(8);

    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();
    public string GetPlayerName() => gameObject.name;
    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;
}

public class Game
{
    public static Game instance = new();
    private PlayerProfile m_playerProfile = new();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    private long m_playerID = 1;

    public long GetPlayerID() => m_playerID;
}

public class PieceTable
{
    // The pieces of the category that the player has selected.
    public List<Piece> m_pieces = new();

    public List<Piece> GetPiecesInSelectedCategory() => m_pieces;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }

    public string m_name;
    public Requirement[] m_resources;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize;
        }

        public SharedData m_shared = new();
        public int m_stack, m_quality, m_variant;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new();
}

// Slots of a stack each; items are matched by their shared name.
public class Inventory(int m_slots)
{
    private List<ItemData> m_inventory = new();

    private List<ItemData> Stacks(string name) => m_inventory.FindAll(i => i.m_shared.m_name == name);
    public List<ItemData> GetAllItems() => m_inventory;
    public bool HaveEmptySlot() => m_inventory.Count < m_slots;
    /// <summary>
    /// Quality and world level are ignored here, so every stack of the name counts, unlike the
    /// game, which counts only the given quality when it is not negative.
    /// </summary>
    public int CountItems(string name, int quality, bool matchWorldLevel) => Stacks(name).Sum(i => i.m_stack);
    public int FindFreeStackSpace(string name, float worldLevel) => Stacks(name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (ItemData item in Stacks(name))
        {
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
        }
        m_inventory.RemoveAll(i => i.m_stack == 0);
    }

    // Tops up stacks of the prefab of that name, then fills empty slots; adds none where all won't fit.
    public ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = GameObject.s_scene.Find(o => o.name == name);
        ItemData.SharedData shared = prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        if (shared == null || FindFreeStackSpace(shared.m_name, 0) + (m_slots - m_inventory.Count) * shared.m_maxStackSize < stack)
            return null;
        ItemData added = null;
        for (int put; stack > 0; stack -= put)
        {
            added = Stacks(shared.m_name).Find(i => i.m_stack < shared.m_maxStackSize);
            if (added == null)
                m_inventory.Add(added = new ItemData { m_shared = shared, m_quality = quality, m_variant = variant, m_dropPrefab = prefab });
            put = Math.Min(shared.m_maxStackSize - added.m_stack, stack);
            added.m_stack += put;
        }
        return added;
    }
}

public class Container : MonoBehaviour
{
    public bool m_private;
    public long m_owner;
    // Where Save writes the contents, as the game writes them into its world.
    public string m_savedItems;
    private Inventory m_inventory = new(8);

    public Inventory GetInventory() => m_inventory;
    private bool CheckAccess(long playerID) => !m_private || playerID == m_owner;
    private void Save() => m_savedItems = string.Join(", ", m_inventory.GetAllItems().Select(i => $"{i.m_stack}x {i.m_shared.m_name}"));
}

/// <summary>
/// Only a text that is a whole token in the table is translated here, and any other text comes back
/// unchanged. The game translates each $ token within a longer text.
/// </summary>
public class Localization
{
    public static Localization instance = new();
    public Dictionary<string, string> m_translations = new();

    // Translates the tokens that the table holds.
    public string Localize(string text) => m_translations.GetValueOrDefault(text, text);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}
