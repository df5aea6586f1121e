/*
 * Loads the module once while capturing what it prints to the console, then starts one custom
 * battle that tests in the "Game" collection share. It also spawns equipped agents, builds bare
 * armor and weapon items, and runs a single collision through the mission's private collision
 * method.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.CustomBattle;
using Xunit;

// The module's patches and state are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasticBattle.Tests
{
    // Boots the module once per test run, as the game does, then starts one custom battle.
    public class GameFixture
    {
        /// <summary>
        /// Non-public instance lookup; the argument array in Collide has to follow this method's
        /// parameter order.
        /// </summary>
        private static readonly MethodInfo GetAttackCollisionResults = typeof(Mission).GetMethod("GetAttackCollisionResults", BindingFlags.NonPublic | BindingFlags.Instance);

        public GameFixture()
        {
            TextWriter console = Console.Out;
            StringWriter messageLog = new StringWriter();
            // Anything printed while the module loads lands in messageLog and becomes MessageLog.
            Console.SetOut(messageLog);
            try
            {
                TaleWorlds.MountAndBlade.Module.LoadModule("DrasticBattle");
            }
            finally
            {
                // Restored in finally so a throwing LoadModule still leaves the real console in
                // place.
                Console.SetOut(console);
            }
            MessageLog = messageLog.ToString();
            // The battle starts only after the module has loaded.
            Mission = new CustomGame().StartBattle();
        }

        public string MessageLog { get; }

        public Mission Mission { get; }

        public Agent Spawn(BattleSideEnum side, params (EquipmentIndex Slot, ItemObject Item)[] items) => Spawn(new BasicCharacterObject(), side, items);

        public Agent Spawn(BasicCharacterObject character, BattleSideEnum side, params (EquipmentIndex Slot, ItemObject Item)[] items) => Mission.SpawnAgent(Equip(character, items), side);

        /// <summary>
        /// Mutates and returns the same character, so it chains; a repeated slot keeps its last
        /// item.
        /// </summary>
        public static T Equip<T>(T character, params (EquipmentIndex Slot, ItemObject Item)[] items) where T : BasicCharacterObject
        {
            foreach ((EquipmentIndex slot, ItemObject item) in items)
            {
                character.Equipment[slot] = new EquipmentElement(item);
            }
            return character;
        }

        /// <summary>
        /// One value covers head, body, arm and leg armor alike.
        /// </summary>
        public static ItemObject Armor(ArmorComponent.ArmorMaterialTypes material, int armor) =>
            new ItemObject { Weight = 5f, ArmorComponent = new ArmorComponent { MaterialType = material, HeadArmor = armor, BodyArmor = armor, ArmArmor = armor, LegArmor = armor } };

        public static ItemObject Weapon(WeaponComponentData usage, float weight = 1f) => new ItemObject { Weight = weight, PrimaryWeapon = usage };

        // One collision, worked out as the mission does when the engine reports it.
        public AttackCollisionData Collide(Agent attacker, Agent victim, ItemObject weapon, AttackCollisionData collision, float momentumRemaining = 1f)
        {
            // The collision sits at index 8 as a ref argument.
            object[] arguments = { attacker, victim, null, momentumRemaining, new MissionWeapon(weapon), false, false, false, collision, null, null };
            GetAttackCollisionResults.Invoke(Mission, arguments);
            // Invoke writes ref arguments back into the array, so the worked-out collision is read
            // from there.
            return (AttackCollisionData)arguments[8];
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Game")] share one GameFixture.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
