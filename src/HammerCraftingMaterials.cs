/*
 * Right-clicking a piece icon in the build selection window moves that piece's required materials
 * from nearby accessible containers into the local player's inventory. A Harmony postfix on
 * Hud.UpdatePieceList tags each icon GameObject with a PieceIconReference holding the Piece at the
 * same list index. Update raycasts the UI under the cursor, finds the first such reference and
 * hands its Piece to PullLogic. PullLogic collects containers within the configured radius, works
 * out the outstanding amounts and moves items chest by chest, then returns a summary that is
 * logged and shown top-left. Icons only carry references once the postfix has run for the current
 * piece list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HammerCraftingMaterials
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class HammerCraftingMaterialsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "jalvalix.hammercraftingmaterials";
        public const string PluginName = "HammerCraftingMaterials";
        public const string PluginVersion = "1.1.2";

        /// <summary>
        /// Keyed by the plugin GUID, so UnpatchSelf in OnDestroy removes only the patches applied
        /// under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<float> ChestSearchRadius;

        private void Awake()
        {
            Log = Logger;
            // Defaults to 10 metres; PullMaterialsForPiece reads .Value on every pull, so an
            // edited value applies from the next pull.
            ChestSearchRadius = Config.Bind("General", "ChestSearchRadius", 10f,
                "How far (meters) to search for nearby chests when pulling materials.");
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded! Search radius: {ChestSearchRadius.Value}m");
        }

        private void Update()
        {
            if (!Input.GetMouseButtonDown(1)) return;

            Hud hud = Hud.instance;
            if (hud == null) return;

            // m_pieceSelectionWindow is read through Traverse; the handler runs only while that
            // window is active.
            var windowObj = Traverse.Create(hud).Field("m_pieceSelectionWindow").GetValue<GameObject>();
            if (windowObj == null || !windowObj.activeSelf) return;

            // Holding either Shift key requests each requirement's full amount, even when the
            // player already carries enough.
            bool forcePull = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            var pointerData = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };
            var results = new List<RaycastResult>();
            EventSystem.current?.RaycastAll(pointerData, results);

            // Stops at the first hit whose parent chain has a PieceIconReference with a Piece, so
            // at most one pull happens per click.
            foreach (var result in results)
            {
                var iconRef = result.gameObject.GetComponentInParent<PieceIconReference>();
                if (iconRef?.Piece == null) continue;

                Player player = Player.m_localPlayer;
                // break rather than continue, since no other hit can succeed without a local
                // player.
                if (player == null) break;

                string msg = PullLogic.PullMaterialsForPiece(iconRef.Piece, player, forcePull);
                Log.LogInfo("[HCM] " + msg);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg);
                break;
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Added to icon GameObjects by Hud_UpdatePieceList_Patch, which overwrites Piece whenever the
    /// list is rebuilt.
    /// </summary>
    public class PieceIconReference : MonoBehaviour
    {
        public Piece Piece;
    }

    public static class PullLogic
    {
        /// <summary>
        /// A container with several colliders appears once, thanks to the Contains check.
        /// Containers on a Player object are skipped, as are any for which the non-public
        /// CheckAccess returns false for the local profile's player ID.
        /// </summary>
        public static List<Container> GetNearbyContainers(Vector3 origin, float radius)
        {
            var result = new List<Container>();
            var colliders = Physics.OverlapSphere(origin, radius);
            foreach (var col in colliders)
            {
                var container = col.GetComponentInParent<Container>();
                if (container == null) continue;
                if (result.Contains(container)) continue;
                if (container.GetComponent<Player>() != null) continue;
                bool hasAccess = Traverse.Create(container).Method("CheckAccess",
                    Game.instance.GetPlayerProfile().GetPlayerID()).GetValue<bool>();
                if (!hasAccess) continue;
                result.Add(container);
            }
            return result;
        }

        public static string PullMaterialsForPiece(Piece piece, Player player, bool forcePull = false)
        {
            if (piece == null) return "No piece selected.";

            Piece.Requirement[] requirements = piece.m_resources;
            if (requirements == null || requirements.Length == 0)
                return Localization.instance.Localize(piece.m_name) + " has no material requirements.";

            List<Container> containers = GetNearbyContainers(player.transform.position,
                HammerCraftingMaterialsPlugin.ChestSearchRadius.Value);
            if (containers.Count == 0) return "No accessible chests found nearby.";

            // Maps item name to the amount still to fetch. For example, a requirement of 10 with 4
            // already carried stores 6, or 10 with Shift held. Two requirements with the same item
            // name leave only the later one's value.
            var outstanding = new Dictionary<string, int>();
            foreach (Piece.Requirement req in requirements)
            {
                if (req.m_resItem == null) continue;
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                int inPlayer = player.GetInventory().CountItems(itemName, -1, true);
                int needed = req.m_amount - inPlayer;
                if (needed > 0 || forcePull)
                    outstanding[itemName] = forcePull ? req.m_amount : needed;
            }

            // Reachable only without Shift, because forcePull adds every requirement that has an
            // item.
            if (outstanding.Count == 0)
                return "You already have all required materials!";

            var pulled = new Dictionary<string, int>();
            Inventory playerInv = player.GetInventory();

            foreach (Container container in containers)
            {
                if (outstanding.Count == 0) break;
                Inventory chest = container.GetInventory();

                bool chestChanged = false;
                // Iterates over a copy because entries are decremented and removed inside the
                // loop.
                foreach (var kvp in outstanding.ToList())
                {
                    string itemName = kvp.Key;
                    int needed = kvp.Value;

                    int inChest = chest.CountItems(itemName, -1, true);
                    if (inChest <= 0) continue;

                    // For example, a chest holding 4 against a need of 6 moves 4 and leaves 2
                    // outstanding for the next container.
                    int toMove = Mathf.Min(inChest, needed);
                    // The first matching stack supplies prefab, quality and variant for every unit
                    // moved, even if the chest's stacks differ.
                    ItemDrop.ItemData chestItem = chest.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == itemName);
                    if (chestItem == null) continue;

                    // Only pull if there's actually space in the player inventory
                    if (!playerInv.HaveEmptySlot() && playerInv.FindFreeStackSpace(itemName, 1f) <= 0) continue;

                    // Items leave the chest before the add is attempted; if AddItem returns null,
                    // they go back into the chest with crafter ID 0 and an empty crafter name.
                    chest.RemoveItem(itemName, toMove, -1, true);
                    chestChanged = true;

                    // Prefers the drop prefab's name for AddItem and falls back to the shared item
                    // name when there is no prefab.
                    string dropName = chestItem.m_dropPrefab != null ? chestItem.m_dropPrefab.name : chestItem.m_shared.m_name;
                    ItemDrop.ItemData added = playerInv.AddItem(dropName, toMove, chestItem.m_quality, chestItem.m_variant,
                        player.GetPlayerID(), player.GetPlayerName());
                    if (added != null)
                    {
                        pulled.TryGetValue(itemName, out int alreadyPulled);
                        pulled[itemName] = alreadyPulled + toMove;
                        outstanding[itemName] -= toMove;
                        if (outstanding[itemName] <= 0)
                            outstanding.Remove(itemName);
                    }
                    else
                    {
                        chest.AddItem(dropName, toMove, chestItem.m_quality, chestItem.m_variant, 0L, "");
                    }
                }

                // The container is persisted through its non-public Save only when something was
                // removed from it.
                if (chestChanged)
                    Traverse.Create(container).Method("Save").GetValue();
            }

            // pulled stays empty when no chest held a needed item or every transfer was skipped or
            // failed.
            if (pulled.Count == 0)
                return "None of the required materials were found in nearby chests.";

            string pulledStr = string.Join(", ", pulled.Select(kvp => $"{kvp.Value}x {Localization.instance.Localize(kvp.Key)}"));
            // The Force pulled prefix appears only on a complete pull; partial results always
            // start with Pulled and list what is still missing.
            if (outstanding.Count == 0)
                return $"{(forcePull ? "Force pulled: " : "Pulled: ")}{pulledStr}";

            string missingStr = string.Join(", ", outstanding.Select(kvp => $"{kvp.Value}x {Localization.instance.Localize(kvp.Key)}"));
            return $"Pulled: {pulledStr} | Still missing: {missingStr}";
        }
    }

    [HarmonyPatch(typeof(Hud))]
    [HarmonyPatch("UpdatePieceList")]
    public static class Hud_UpdatePieceList_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Hud __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Reads the player's non-public m_buildPieces table, which holds the category whose
            // pieces are listed.
            PieceTable selectedTable = Traverse.Create(player).Field("m_buildPieces").GetValue<PieceTable>();
            if (selectedTable == null) return;

            List<Piece> pieces = selectedTable.GetPiecesInSelectedCategory();
            if (pieces == null || pieces.Count == 0) return;

            // Access m_pieceIcons via System.Collections.IList; the m_go field
            // of each element is read via Reflection.
            System.Collections.IList icons = _pieceIconsField?.GetValue(__instance) as System.Collections.IList;
            if (icons == null)
            {
                HammerCraftingMaterialsPlugin.Log.LogWarning("[HCM] m_pieceIcons field not found on Hud");
                return;
            }

            // Icons and pieces are paired by position, and the loop stops at the shorter list.
            for (int i = 0; i < icons.Count && i < pieces.Count; i++)
            {
                object iconData = icons[i];
                if (iconData == null) continue;

                // Use Reflection to read the m_go field (instance)
                if (_goField == null)
                {
                    // Resolved once from the first non-null element's runtime type, then reused
                    // for every later refresh.
                    _goField = iconData.GetType().GetField("m_go",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                }

                GameObject iconGO = _goField?.GetValue(iconData) as GameObject;
                if (iconGO == null) continue;

                Piece piece = pieces[i];
                if (piece == null) continue;

                PieceIconReference iconRef = iconGO.GetComponent<PieceIconReference>();
                // An existing component is reused so that repeated refreshes do not stack
                // duplicates on the same icon.
                if (iconRef == null)
                    iconRef = iconGO.AddComponent<PieceIconReference>();
                iconRef.Piece = piece;
            }
        }

        /// <summary>
        /// Resolved once at type initialisation; if the field is absent, this stays null and every
        /// refresh logs the warning and returns.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _pieceIconsField =
            typeof(Hud).GetField("m_pieceIcons",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

        private static System.Reflection.FieldInfo _goField;
    }
}
