/*
 * While a statue piece drops its resources, the prefix temporarily swaps its requirement list for
 * one holding the Stone and Wood amounts recorded in the piece's ZDO. The finalizer puts the
 * original array back afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CalroLor
{
    // Recycling a module refunds what was paid, not the spec's stoneCost.
    // The original resource list is restored once DropResources has run.
    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class PaidStoneRefund
    {
        private static void Prefix(Piece __instance, out Piece.Requirement[] __state)
        {
            __state = null;
            if (!Workshop.IsStatue(__instance.gameObject)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO data = view == null ? null : view.GetZDO();
            if (data == null) return;
            int stone = data.GetInt("draravo_statue_stone_paid", -1);
            int wood = data.GetInt("draravo_statue_wood_paid", -1);
            // Without a recorded stone payment, the list is left untouched and __state stays null,
            // so the finalizer restores nothing.
            if (stone < 0 || __instance.m_resources == null || __instance.m_resources.Length == 0) return;
            __state = __instance.m_resources;
            var refunds = new List<Piece.Requirement>();
            foreach (Piece.Requirement requirement in __instance.m_resources)
            {
                if (requirement.m_resItem == null) continue;
                string itemName = requirement.m_resItem.gameObject.name;
                // Stone uses the recorded amount and Wood its recorded amount when one exists; any
                // other item keeps its listed amount.
                int amount = itemName == "Stone" ? stone : (itemName == "Wood" && wood >= 0 ? wood : requirement.m_amount);
                refunds.Add(new Piece.Requirement
                {
                    m_resItem = requirement.m_resItem,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = requirement.m_recover
                });
            }
            __instance.m_resources = refunds.ToArray();
        }

        /// <summary>
        /// Runs even when DropResources throws, restores the original array, and passes the
        /// exception on unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, Piece __instance, Piece.Requirement[] __state)
        {
            if (__state != null) __instance.m_resources = __state;
            return __exception;
        }
    }
}
