// Example: plays the game's part. It loads the mod as a module, puts the player in a settlement,
// then picks each troop named on the command line in the settlement menu and chooses talk.
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.GameMenu;

namespace FastSettlementDialogue.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Loads first so the mod's patch is in place before any menu action; SubModule.xml
            // must be in the base directory.
            ModuleLoader.LoadSubModules(AppContext.BaseDirectory);

            CharacterObject.PlayerCharacter = new CharacterObject { Name = "Player" };
            PartyBase.MainParty = new PartyBase();
            Location center = new Location { SceneName = "town_center" };
            Location hall = new Location { SceneName = "lords_hall" };
            center.Characters.Add(CharacterObject.PlayerCharacter);
            LocationComplex.Current = new LocationComplex { Locations = { center, hall } };

            GameMenuOverlay menu = new GameMenuOverlay();
            foreach (string name in args)
            {
                CharacterObject troop = new CharacterObject { Name = name };
                hall.Characters.Add(troop);
                // ExecuteTroopAction clears the picked item, so each troop's context menu is
                // opened again before choosing talk.
                menu.ExecuteOpenContextMenu(new GameMenuPartyItemVM { Character = troop });
                menu.ExecuteTroopAction("Talk");
            }
        }
    }
}
