// Tests of the mod as the game runs it: loaded through the stand-in's loader, then talk chosen in the settlement menu
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.GameMenu;
using Xunit;

namespace FastSettlementDialogue.Tests
{
    /// <summary>
    /// Each test sets the shared statics it reads (console writer, PlayerCharacter,
    /// LocationComplex.Current) itself, so its result does not depend on which test ran before it.
    /// </summary>
    public class ModTests
    {
        // What the game shows on the console while the action runs
        private static string Shown(Action action)
        {
            // The writer stays installed after the action returns, so later console output keeps
            // going to the last capture until the next call replaces it.
            StringWriter shown = new StringWriter();
            Console.SetOut(shown);
            action();
            return shown.ToString();
        }

        [Fact]
        public void LoadingTheModulePatchesTheMenuAndShowsItsMessage()
        {
            // The loader reads SubModule.xml from the test's output folder and runs both start-up
            // hooks of each class it names, which is where the mod patches and prints its message.
            string shown = Shown(() => ModuleLoader.LoadSubModules(AppContext.BaseDirectory));

            Assert.Contains("Loaded Fast Settlement Dialogue", shown);
            MethodInfo troopAction = AccessTools.Method(typeof(GameMenuOverlay), "ExecuteTroopAction");
            Assert.Contains("com.talrifen.mountandblade.fastsettlementdialogue", Harmony.GetPatchInfo(troopAction).Owners);
        }

        [Fact]
        public void TalkOpensTheMapConversationAndNoMission()
        {
            // The module is loaded here too, so the patch is in place whatever the test order;
            // what loading prints is discarded.
            Shown(() => ModuleLoader.LoadSubModules(AppContext.BaseDirectory));
            CharacterObject.PlayerCharacter = new CharacterObject { Name = "Player" };
            CharacterObject troop = new CharacterObject { Name = "Ira" };
            // The player's location has no scene name, and the troop stands in another location,
            // as in a real settlement.
            Location center = new Location { Characters = { CharacterObject.PlayerCharacter } };
            Location tavern = new Location { SceneName = "tavern", Characters = { troop } };
            LocationComplex.Current = new LocationComplex { Locations = { center, tavern } };
            GameMenuOverlay menu = new GameMenuOverlay();
            menu.ExecuteOpenContextMenu(new GameMenuPartyItemVM { Character = troop });

            // Exact equality proves that the mission's "loading scene" line never appears, only
            // the map conversation.
            Assert.Equal("Map conversation: Player with Ira" + Environment.NewLine, Shown(() => menu.ExecuteTroopAction("Talk")));
        }

        [Fact]
        public void TranspilerLeavesAMenuWithoutItsPatternAsItWas()
        {
            // The transpiler's type is found by name in the mod's assembly.
            MethodInfo transpiler = AccessTools.Method(typeof(FastSettlementDialogueSubModule).Assembly.GetType("FastSettlementDialogue.FastSettlementDialoguePatchTranspile"), "Transpiler");
            CodeInstruction current = CodeInstruction.Call(typeof(LocationComplex), "get_Current");
            CodeInstruction open = new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(LocationComplex), "CreateAndOpenMissionController"));
            CodeInstruction find = new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(LocationComplex), "GetLocationOfCharacter"));
            // talk with one call too few, and with another callvirt after the mission's, before the exit
            foreach (CodeInstruction[] menu in new[] { new[] { current, current, open }, new[] { current, current, current, open, find } })
            {
                // The closing branch stands for the method's exit that the matched pattern runs up
                // to.
                CodeInstruction[] instructions = menu.Append(new CodeInstruction(OpCodes.Br, new Label())).ToArray();
                string before = string.Join(" ", instructions.Select(instruction => instruction.ToString()));
                object after = transpiler.Invoke(null, new object[] { instructions, null });
                // Instructions are compared by text, not by reference, since the transpiler may
                // yield new objects.
                Assert.Equal(before, string.Join(" ", ((System.Collections.Generic.IEnumerable<CodeInstruction>)after).Select(instruction => instruction.ToString())));
            }
        }
    }
}
