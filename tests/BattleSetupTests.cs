using SandBox.GameComponents;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;
using static DrasticBattle.Tests.GameFixture;

namespace DrasticBattle.Tests
{
    [Collection("Game")]
    public class BattleSetupTests
    {
        private static readonly SkillObject OneHanded = new SkillObject();

        private readonly GameFixture _game;

        public BattleSetupTests(GameFixture game)
        {
            _game = game;
        }

        [Fact]
        public void CustomBattleUsesTheModulesModels()
        {
            Assert.IsType<SandboxAgentStatCalculateModel>(MissionGameModels.Current.AgentStatCalculateModel);
            Assert.IsType<SandboxAgentApplyDamageModel>(MissionGameModels.Current.AgentApplyDamageModel);
            Assert.IsType<DefaultStrikeMagnitudeModel>(Game.Current.BasicModels.StrikeMagnitudeModel);
        }

        // The stand-in's stat model widens a shield bearer by the shield's length; the module resets
        // that on every refresh, and on a captain change for every unit of the formation.
        [Fact]
        public void StatRefreshResetsTheShieldBodySizeAdder()
        {
            Agent bearer = _game.Spawn(BattleSideEnum.Defender, (EquipmentIndex.WeaponItemBeginSlot, Weapon(new WeaponComponentData { IsShield = true, WeaponLength = 100 })));
            Assert.Equal(0f, bearer.AgentDrivenProperties.AttributeShieldMissileCollisionBodySizeAdder);
            Formation formation = new Formation();
            formation.AddUnit(bearer);
            bearer.AgentDrivenProperties.AttributeShieldMissileCollisionBodySizeAdder = 1f;
            formation.Captain = bearer;
            Assert.Equal(0f, bearer.AgentDrivenProperties.AttributeShieldMissileCollisionBodySizeAdder);
        }

        // Body armour 20 of weight 10: 20^2/10 * 10 + 4000 = 4400 defence. A sword of 50 at skill 150
        // counts 0.65 of it: 32.5 attack. (32.5 * 0.2 + 4400 * 0.005) * 0.015.
        [Fact]
        public void TroopPowerFromEquipmentAndSkills()
        {
            CharacterObject troop = Troop((EquipmentIndex.WeaponItemBeginSlot, Item(50f, OneHanded)));
            troop.SetSkillValue(OneHanded, 150);
            Assert.Equal(0.4275f, new DefaultMilitaryPowerModel().GetDefaultTroopPower(troop), 5);
            // No armour and no weapons leave only the 4000 defence base: 4000 * 0.005 * 0.015.
            Assert.Equal(0.3f, new DefaultMilitaryPowerModel().GetDefaultTroopPower(new CharacterObject()), 5);
        }

        private static CharacterObject Troop(params (EquipmentIndex Slot, ItemObject Item)[] items)
        {
            CharacterObject troop = Equip(new CharacterObject(), items);
            troop.Equipment[EquipmentIndex.Body] = new EquipmentElement(new ItemObject { Weight = 10f, ArmorComponent = new ArmorComponent { BodyArmor = 20 } });
            return troop;
        }

        private static ItemObject Item(float effectiveness, SkillObject skill = null, WeaponComponentData usage = null) =>
            new ItemObject { Effectiveness = effectiveness, RelevantSkill = skill, PrimaryWeapon = usage ?? new WeaponComponentData() };

        private static (float Attack, float Defence) SimulationPower(CharacterObject troop)
        {
            troop.GetSimulationAttackPower(out float attack, out float defence);
            return (attack, defence);
        }

        // A shield adds ten times its value to defence, and only the best other weapon counts toward
        // attack. A bow takes the first ammunition found, once. Horse and harness count together,
        // scaled by the horse's skill: (20 + 10) * 0.65 = 19.5, 2.5 times to attack, 5 to defence.
        [Fact]
        public void SimulationPowerRules()
        {
            CharacterObject swordsman = Troop((EquipmentIndex.WeaponItemBeginSlot, Item(50f, OneHanded)), (EquipmentIndex.WeaponItemBeginSlot + 1, Item(30f)),
                (EquipmentIndex.WeaponItemBeginSlot + 2, Item(20f, null, new WeaponComponentData { IsShield = true })));
            swordsman.SetSkillValue(OneHanded, 150);
            Assert.Equal((32.5f, 4600f), SimulationPower(swordsman));

            WeaponComponentData arrows = new WeaponComponentData { IsAmmo = true };
            CharacterObject archer = Troop((EquipmentIndex.WeaponItemBeginSlot, Item(40f, null, new WeaponComponentData { IsRangedWeapon = true })),
                (EquipmentIndex.WeaponItemBeginSlot + 1, Item(10f, null, arrows)), (EquipmentIndex.WeaponItemBeginSlot + 2, Item(10f, null, arrows)));
            Assert.Equal((50f, 4400f), SimulationPower(archer));

            CharacterObject horseman = Troop((EquipmentIndex.Horse, Item(20f, DefaultSkills.Riding)), (EquipmentIndex.HorseHarness, Item(10f)));
            horseman.SetSkillValue(DefaultSkills.Riding, 150);
            Assert.Equal((48.75f, 4497.5f), SimulationPower(horseman));
        }

        private static float Tier(params WeaponComponentData[] usages)
        {
            WeaponComponent weapon = new WeaponComponent();
            weapon.Weapons.AddRange(usages);
            return new DefaultItemValueModel().CalculateTierMeleeWeapon(weapon);
        }

        private static WeaponComponentData Usage(int swingDamage, int thrustDamage = 0, WeaponClass weaponClass = WeaponClass.OneHandedSword, WeaponFlags flags = WeaponFlags.None) =>
            new WeaponComponentData { SwingDamage = swingDamage, SwingSpeed = 100, ThrustDamage = thrustDamage, ThrustSpeed = 100, WeaponLength = 100, WeaponClass = weaponClass, WeaponFlags = flags };

        // A swing of 50 at speed 100 and length 100: 0.06 * (50 * 1.1 * 2) - 3.5 = 3.1. A second usage,
        // a thrust of 50 (35 after 0.7), gives 0.7 and lifts the best by (1 + 2.2/5.6)^0.2.
        [Fact]
        public void MeleeWeaponTierCombinesTheBestTwoUsages()
        {
            Assert.Equal(3.1f, Tier(Usage(50)), 4);
            Assert.Equal(3.1f * 1.068517f, Tier(Usage(0, 40), Usage(50), Usage(0, 50)), 4);
        }

        // A tie keeps both as best and second: 3.1 * (1 + 4.6/5.6)^0.2. Tiers are clamped to
        // -1.5..7.5; one-handed-only and javelins count 0.8, throwing knives and axes 1.2.
        [Fact]
        public void MeleeWeaponTierRules()
        {
            Assert.Equal(3.1f * 1.127411f, Tier(Usage(50), Usage(50)), 4);
            Assert.Equal(7.5f, Tier(Usage(100)), 4);
            Assert.Equal(-1.5f, Tier(Usage(0)), 4);
            Assert.Equal(1.78f, Tier(Usage(50, 0, WeaponClass.OneHandedSword, WeaponFlags.NotUsableWithTwoHand)), 4);
            Assert.Equal(1.78f, Tier(Usage(50, 0, WeaponClass.Javelin)), 4);
            Assert.Equal(4.42f, Tier(Usage(50, 0, WeaponClass.ThrowingKnife)), 4);
            Assert.Equal(4.42f, Tier(Usage(50, 0, WeaponClass.ThrowingAxe)), 4);
        }
    }
}
