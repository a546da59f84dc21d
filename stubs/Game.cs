// Stand-in for the parts of Mount & Blade II: Bannerlord that the mod uses, written from the mod's own calls.
// The game is a host program that is not rebuilt here: this plays its part plainly and reports on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace TaleWorlds.Core
{
    public interface IMission
    {
    }

    public class InformationMessage
    {
        public string Information;

        public InformationMessage(string information)
        {
            Information = information;
        }
    }

    public static class InformationManager
    {
        /// <summary>
        /// This stub writes the text to the console; the game shows it in its on-screen message
        /// log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }
    }

    // The game's part of loading a module: SubModule.xml beside the module's DLLs names the classes to create and start
    public static class ModuleLoader
    {
        public static void LoadSubModules(string binFolder)
        {
            foreach (XElement subModule in XElement.Load(Path.Combine(binFolder, "SubModule.xml")).Descendants("SubModule"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(binFolder, (string)subModule.Element("DLLName").Attribute("value")));
                Type type = assembly.GetType((string)subModule.Element("SubModuleClassType").Attribute("value"), true);
                MBSubModuleBase instance = (MBSubModuleBase)Activator.CreateInstance(type);
                instance.OnSubModuleLoad();
                instance.OnBeforeInitialModuleScreenSetAsRoot();
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    public class CharacterObject
    {
        public string Name;

        public static CharacterObject PlayerCharacter { get; set; }
    }

    public class PartyBase
    {
        public static PartyBase MainParty { get; set; }
    }

    public class ConversationCharacterData
    {
        public CharacterObject Character;

        /// <summary>
        /// This stub keeps only the character and ignores the party and the flags, which the game's
        /// ConversationCharacterData keeps.
        /// </summary>
        public ConversationCharacterData(CharacterObject character, PartyBase party, bool noHorse, bool noWeapon, bool spawnAfterFight, bool civilian)
        {
            Character = character;
        }
    }

    public static class CampaignMapConversation
    {
        public static void OpenConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
        {
            Console.WriteLine("Map conversation: " + playerCharacterData.Character.Name + " with " + conversationPartnerData.Character.Name);
        }
    }

    public class Location
    {
        public string SceneName;
        public List<CharacterObject> Characters = new List<CharacterObject>();
    }

    // The settlement's locations
    public class LocationComplex
    {
        public List<Location> Locations = new List<Location>();

        public static LocationComplex Current { get; set; }

        public Location GetLocationOfCharacter(CharacterObject character)
        {
            return Locations.Find(location => location.Characters.Contains(character));
        }

        public IMission CreateAndOpenMissionController(Location location, Location previousLocation, CharacterObject talkTo, string spawnTag)
        {
            Console.WriteLine("Mission: loading scene " + location.SceneName + " to talk to " + talkTo.Name);
            return null; // the stand-in runs no scene
        }
    }
}

namespace TaleWorlds.MountAndBlade.ViewModelCollection.GameMenu
{
    public class GameMenuPartyItemVM
    {
        public CharacterObject Character;
    }

    // The settlement menu's list of troops and notables, and the actions on the one picked
    public class GameMenuOverlay
    {
        private GameMenuPartyItemVM _contextMenuItem;

        public void ExecuteOpenContextMenu(GameMenuPartyItemVM item)
        {
            _contextMenuItem = item;
        }

        public void ExecuteTroopAction(object o)
        {
            CharacterObject character = _contextMenuItem.Character;
            if ((string)o == "Talk")
            {
                // talk: load the character's scene, entered from the player's (the shape the mod's transpiler matches)
                LocationComplex complex = LocationComplex.Current;
                Location location = complex.GetLocationOfCharacter(character);
                Location playerLocation = complex.GetLocationOfCharacter(CharacterObject.PlayerCharacter);
                complex.CreateAndOpenMissionController(location, playerLocation, character, "sp_" + character.Name);
            }
            else
            {
                // the menu's other actions are the game's own: the stand-in only says where
                Location location = LocationComplex.Current.GetLocationOfCharacter(character);
                Location playerLocation = LocationComplex.Current.GetLocationOfCharacter(CharacterObject.PlayerCharacter);
                Console.WriteLine("Not in the stand-in: " + o + " between " + CharacterObject.PlayerCharacter.Name + " in " + playerLocation.SceneName + " and " + character.Name + " in " + location.SceneName);
            }
            _contextMenuItem = null; // the context menu closes
        }
    }
}
