/*
 * Rewrites the game's troop-action handler for the settlement menu overlay so that it opens a map
 * conversation directly. The transpiler scans the handler's IL for a block that starts at the
 * LocationComplex.Current call and ends at the first unconditional branch after it. That block's
 * instructions are overwritten in place with a CampaignMapConversation.OpenConversation call. The
 * submodule applies the patch when the module loads and shows a message before the initial screen.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.GameMenu;

namespace FastSettlementDialogue
{
    /// <summary>
    /// Harmony feeds the IL of GameMenuOverlay.ExecuteTroopAction through Transpiler when PatchAll
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(GameMenuOverlay), "ExecuteTroopAction")]
    class FastSettlementDialoguePatchTranspile
    {
        /// <summary>
        /// Compared against operand.ToString(), so each string must match the printed method
        /// signature exactly.
        /// </summary>
        private const string TARGET_START_OPERAND = "TaleWorlds.CampaignSystem.LocationComplex get_Current()";
        private const string TARGET_MID_OPERAND = "TaleWorlds.Core.IMission CreateAndOpenMissionController(TaleWorlds.CampaignSystem.Location, TaleWorlds.CampaignSystem.Location, TaleWorlds.CampaignSystem.CharacterObject, System.String)";

        /// <summary>
        /// Returns the same instruction list, either unchanged or with one block rewritten in
        /// place.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            int target_start = -1;
            int target_end = -1;

            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            // Loop through code looking for matches
            for (int i = 0; i < codes.Count; i++)
            {
                // Each get_Current call is a candidate start, and the scan ahead decides whether
                // it opens the mission block.
                if (codes[i].opcode == OpCodes.Call && codes[i].operand.ToString() == TARGET_START_OPERAND)
                {
                    // found a call on get_Current... let's see what we find up to the next branch
                    bool found_predicted_call = false;
                    // Counts down on every plain Call, so a candidate matches only if exactly two
                    // occur before the branch.
                    int expected_call_count = 2; // two calls expected before the exit branch
                    for (int j = i + 1; j < codes.Count; j++)
                    {
                        if (codes[j].opcode == OpCodes.Call)
                            expected_call_count -= 1;
                        // Reassigned at every Callvirt, so only the last Callvirt before the
                        // branch has to be the mission-controller call.
                        if (codes[j].opcode == OpCodes.Callvirt)
                            found_predicted_call = codes[j].operand.ToString() == TARGET_MID_OPERAND;
                        if (codes[j].opcode == OpCodes.Br)
                        {
                            if (found_predicted_call && expected_call_count == 0)
                            {
                                target_start = i;
                                target_end = j; // found!
                            }
                            // The scan always stops at the first Br; on a mismatch the outer loop
                            // moves on to the next get_Current.
                            break; // break regardless at first exit point
                        } 
                    }
                }
                if (target_start != -1)
                    break;
            }

            // If no block matched, the original IL is returned untouched.
            if (target_start != -1)
            {
                // Compose the Code into which we want to overwrite
                // void OpenConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
                Type[] conversationparam = { typeof(CharacterObject), typeof(PartyBase), typeof(bool), typeof(bool), typeof(bool), typeof(bool) };
                // The six constructor argument types match the six values pushed before each
                // Newobj.
                Type[] fnparams = { typeof(ConversationCharacterData), typeof(ConversationCharacterData) };
                List<CodeInstruction> replacements = new List<CodeInstruction>();
                // The values are pushed in constructor order: character, party, then four flags.
                replacements.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredPropertyGetter(typeof(CharacterObject), "PlayerCharacter"))); // CharacterObject.PlayerCharacter
                replacements.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredPropertyGetter(typeof(PartyBase), "MainParty"))); // PartyBase.MainParty
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_1)); // true
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Newobj, AccessTools.DeclaredConstructor(typeof(ConversationCharacterData), conversationparam))); // player conversation data
                // The partner is this._contextMenuItem.Character, the menu item the action was
                // invoked on, with a null party.
                replacements.Add(new CodeInstruction(OpCodes.Ldarg_0)); // Load this
                replacements.Add(new CodeInstruction(OpCodes.Ldfld, AccessTools.DeclaredField(typeof(GameMenuOverlay), "_contextMenuItem"))); // Load field _contextMenuItem
                replacements.Add(new CodeInstruction(OpCodes.Ldfld, AccessTools.DeclaredField(typeof(GameMenuPartyItemVM), "Character"))); // Load field GameMenuPartyItemVM.Character from _contextMenuItem
                replacements.Add(new CodeInstruction(OpCodes.Ldnull));
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Ldc_I4_0)); // false
                replacements.Add(new CodeInstruction(OpCodes.Newobj, AccessTools.DeclaredConstructor(typeof(ConversationCharacterData), conversationparam))); // conversation partner data
                // The two ConversationCharacterData objects on the stack become the player and
                // partner arguments.
                replacements.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(CampaignMapConversation), "OpenConversation", fnparams)));

                int j = 0;
                // Instructions are overwritten rather than inserted, so the count stays the same
                // and labels on these instructions stay valid; the Br at target_end is kept and
                // still jumps past the block.
                for (int i = target_start; i < target_end; i++)
                {
                    if (j < replacements.Count)
                    {
                        codes[i].opcode = replacements[j].opcode;
                        codes[i].operand = replacements[j].operand;
                    }
                    else
                    {
                        // Leftover slots become Nop so the old mission-opening code no longer
                        // runs.
                        codes[i].opcode = OpCodes.Nop;
                        codes[i].operand = null;
                    }
                    j++;
                }
            }
            return codes.AsEnumerable();
        }
    }

    public class FastSettlementDialogueSubModule : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            try
            {
                // The Harmony id string is the identifier under which this module's patches are
                // registered.
                Harmony harmony = new Harmony("com.talrifen.mountandblade.fastsettlementdialogue");
                // Applies every HarmonyPatch-attributed class in this assembly. Any exception is
                // swallowed, so loading continues without the patch.
                harmony.PatchAll(typeof(FastSettlementDialoguePatchTranspile).Assembly);
            }
            catch (Exception)
            { }
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            // Shown in the game's message log, whether or not patching succeeded.
            InformationManager.DisplayMessage(new InformationMessage("Loaded Fast Settlement Dialogue"));
        }
    }
}
