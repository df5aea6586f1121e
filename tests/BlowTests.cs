using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using static DrasticBattle.Tests.GameFixture;
using Material = TaleWorlds.Core.ArmorComponent.ArmorMaterialTypes;

namespace DrasticBattle.Tests
{
    // Expected figures are worked out by hand from src/'s formulas; the stand-in's models leave
    // magnitudes, armour and shield damage as they are, and managed parameters are 1.
    [Collection("Game")]
    public class BlowTests
    {
        private static readonly WeaponComponentData Spear = new WeaponComponentData { ThrustSpeed = 4, ThrustDamageType = DamageTypes.Pierce, WeaponLength = 100 };
        private static readonly WeaponComponentData Sword = new WeaponComponentData { SwingSpeed = 10, SwingDamageType = DamageTypes.Cut, WeaponLength = 100, Inertia = 0.5f, CenterOfMass = 0.5f };
        private static readonly WeaponComponentData Shield = new WeaponComponentData { IsShield = true, WeaponFlags = WeaponFlags.CanBlockRanged, BodyArmor = 10, WeaponLength = 100 };

        private readonly GameFixture _game;
        private readonly Agent _attacker;

        public BlowTests(GameFixture game)
        {
            _game = game;
            _attacker = game.Spawn(BattleSideEnum.Attacker);
        }

        private Agent Victim(params (EquipmentIndex, ItemObject)[] items) => _game.Spawn(BattleSideEnum.Defender, items);

        private Agent LeatherVictim() => Victim((EquipmentIndex.Body, Armor(Material.Leather, 10)), (EquipmentIndex.WeaponItemBeginSlot, Weapon(Shield)));

        // An alternative attack strikes with three times the momentum left: 30 here.
        private AttackCollisionData Strike30(Agent victim, ItemObject weapon, AttackCollisionData collision)
        {
            collision.IsAlternativeAttack = true;
            return _game.Collide(_attacker, victim, weapon, collision, 10f);
        }

        private static AttackCollisionData Hit(DamageTypes damageType, BoneBodyPartType bodyPart = BoneBodyPartType.Chest) =>
            new AttackCollisionData { DamageType = (int)damageType, VictimHitBodyPart = bodyPart };

        private static MissionWeapon Held(WeaponComponentData usage) => new MissionWeapon(Weapon(usage, 1.5f));

        // Thrust at speed 4 with weight 1.5 + 2.5: 0.125 * 0.5 * 4 * (4 + 30/10)^2 = 12.25. Moving in at 2
        // adds to the speed: 6 + 30/12 = 8.5 gives 18.0625, a speed bonus of 18.0625 / 12.25 - 1.
        [Fact]
        public void MeleeThrustTakesTheThrustStrikeAndItsSpeedBonus()
        {
            _attacker.Velocity = new Vec2(2f, 0f);
            AttackCollisionData collision = Hit(DamageTypes.Pierce);
            collision.StrikeType = StrikeType.Thrust;
            collision.AttackProgress = 1f;
            collision.WeaponBlowDir = new Vec3(1f, 0f, 0f);
            AttackCollisionData result = _game.Collide(_attacker, LeatherVictim(), Weapon(Spear, 1.5f), collision);
            Assert.Equal(18.0625f, result.BaseMagnitude, 3);
            Assert.Equal(0.47449f, result.MovementSpeedDamageModifier, 4);
        }

        // Swing speed 10 at 0.75 of a 1 m blade, weight 1, inertia 0.5, centre of mass 0.5: the shape
        // factor 0.5 + 1/2.275 slows it to 9.3956, and the energy lost against the target is 61.804.
        [Fact]
        public void MeleeSwingTakesTheSwingStrike()
        {
            AttackCollisionData collision = Hit(DamageTypes.Cut);
            collision.AttackProgress = 1f;
            collision.CollisionDistanceOnWeapon = 0.75f;
            Assert.Equal(0.067f * 61.804f, _game.Collide(_attacker, LeatherVictim(), Weapon(Sword), collision).BaseMagnitude, 3);
        }

        // 20 damage at 60 against a still victim: 20 * sqrt(1 + 0.9).
        [Fact]
        public void MissileGainsWithItsSpeed()
        {
            AttackCollisionData collision = Hit(DamageTypes.Pierce);
            collision.IsMissile = true;
            collision.MissileVelocity = new Vec3(60f, 0f, 0f);
            collision.MissileTotalDamage = 20f;
            Assert.Equal(27.5681f, _game.Collide(_attacker, LeatherVictim(), Weapon(new WeaponComponentData()), collision).BaseMagnitude, 3);
        }

        // An axe cut of 30 on 25 leather: the sharp part is stopped (0.5 * max(0, 30 * 0.1737 - 15)),
        // the blunt half passes, 0.5 * 0.8 * 30 * 0.4342 = 5.21; unarmoured it would be 42.
        [Fact]
        public void ArmourAbsorbsTheSharpPartOfACut()
        {
            Agent victim = Victim((EquipmentIndex.Body, Armor(Material.Leather, 25)));
            AttackCollisionData result = Strike30(victim, Weapon(new WeaponComponentData { WeaponClass = WeaponClass.OneHandedAxe }), Hit(DamageTypes.Cut));
            Assert.Equal(30f, result.BaseMagnitude);
            Assert.Equal(6, result.InflictedDamage);
            Assert.Equal(36, result.AbsorbedByArmor);
        }

        // The shield takes an axe cut of 30 on the leather curve with its own armour of 10.
        [Fact]
        public void BlockedBlowDamagesTheShield()
        {
            AttackCollisionData collision = Hit(DamageTypes.Cut);
            collision.AttackBlockedWithShield = true;
            Assert.Equal(24, Strike30(LeatherVictim(), Weapon(new WeaponComponentData { WeaponClass = WeaponClass.OneHandedAxe }), collision).InflictedDamage);
        }

        private (float Base, float Special) Melee(MissionWeapon weapon, StrikeType strikeType, float momentum, bool passive = false, bool mounted = false, float progress = 1f)
        {
            AttackInformation attack = new AttackInformation { AttackerAgent = _attacker, DoesAttackerHaveMountAgent = mounted };
            AttackCollisionData collision = new AttackCollisionData { AttackProgress = progress, CollisionDistanceOnWeapon = 0.75f, WeaponBlowDir = new Vec3(1f, 0f, 0f) };
            MissionCombatMechanicsHelper.ComputeBlowMagnitudeMelee(in attack, in collision, momentum, false, false, strikeType, Agent.UsageDirection.AttackDown, in weapon, passive,
                new Vec2(passive ? 4f : 0f, 0f), new Vec2(), out float baseMagnitude, out float specialMagnitude, out _, out _);
            return (baseMagnitude, specialMagnitude);
        }

        // Magnitude rules, straight through the replaced melee magnitude.
        [Fact]
        public void MeleeMagnitudeRules()
        {
            // A bare fist follows the speed graph alone.
            Assert.Equal(0.5f, Melee(MissionWeapon.Invalid, StrikeType.Swing, 1f, progress: 0.5f).Base);
            // A passive attack hurts only where a mount is involved: 0.5 * 1.5 * 4^2 closing at 4.
            Assert.Equal(0f, Melee(Held(Spear), StrikeType.Thrust, 1f, passive: true).Base);
            Assert.Equal(12f, Melee(Held(Spear), StrikeType.Thrust, 1f, passive: true, mounted: true).Base);
            // Momentum below 1 never lessens a thrust, above 1 it scales it; a swing always scales.
            Assert.Equal(12.25f, Melee(Held(Spear), StrikeType.Thrust, 0.5f).Base, 3);
            Assert.Equal(24.5f, Melee(Held(Spear), StrikeType.Thrust, 2f).Base, 3);
            Assert.Equal(0.5f * 0.067f * 61.804f, Melee(new MissionWeapon(Weapon(Sword)), StrikeType.Swing, 0.5f).Base, 3);
            // A damage factor up to 2 is used as it is; above 2 it grows as ln(f - 1) + 2: 12.25 * 2.6931.
            Assert.Equal(24.5f, Melee(Held(new WeaponComponentData { ThrustSpeed = 4, WeaponLength = 100, ThrustDamageFactor = 2f }), StrikeType.Thrust, 1f).Special, 3);
            Assert.Equal(32.9911f, Melee(Held(new WeaponComponentData { ThrustSpeed = 4, WeaponLength = 100, ThrustDamageFactor = 3f }), StrikeType.Thrust, 1f).Special, 3);
        }

        // Each body part takes the material of its slot: head plate, body cloth, shoulders the larger of
        // body and cape (chainmail), arms leather, legs nothing worn. A cut of 30 on 10 armour.
        [Theory]
        [InlineData(BoneBodyPartType.Head, 24, 26)]
        [InlineData(BoneBodyPartType.Abdomen, 31, 19)]
        [InlineData(BoneBodyPartType.ShoulderRight, 25, 25)]
        [InlineData(BoneBodyPartType.ArmLeft, 28, 22)]
        [InlineData(BoneBodyPartType.Legs, 41, 9)]
        public void ArmourMaterialOfTheHitBodyPart(BoneBodyPartType bodyPart, int inflicted, int absorbed)
        {
            Agent victim = Victim((EquipmentIndex.Body, Armor(Material.Cloth, 10)), (EquipmentIndex.Head, Armor(Material.Plate, 0)),
                (EquipmentIndex.Cape, Armor(Material.Chainmail, 0)), (EquipmentIndex.Gloves, Armor(Material.Leather, 0)));
            AttackCollisionData result = Strike30(victim, null, Hit(DamageTypes.Cut, bodyPart));
            Assert.Equal((inflicted, absorbed), (result.InflictedDamage, result.AbsorbedByArmor));
        }

        // Swords carry half of a pierce as blunt, other weapons 0.3; blunt ignores flat armour. Falling
        // ignores armour; a shield worn on the back adds 10 to it.
        [Theory]
        [InlineData(WeaponClass.OneHandedSword, DamageTypes.Pierce, "", 18, 9)]
        [InlineData(WeaponClass.Undefined, DamageTypes.Pierce, "", 18, 11)]
        [InlineData(WeaponClass.Undefined, DamageTypes.Blunt, "", 18, 6)]
        [InlineData(WeaponClass.Undefined, DamageTypes.Blunt, "fall", 24, 0)]
        [InlineData(WeaponClass.Undefined, DamageTypes.Blunt, "shield on back", 13, 11)]
        public void DamageTypesAgainstArmour(WeaponClass weaponClass, DamageTypes damageType, string how, int inflicted, int absorbed)
        {
            AttackCollisionData collision = Hit(damageType);
            collision.IsFallDamage = how == "fall";
            collision.CollidedWithShieldOnBack = how == "shield on back";
            AttackCollisionData result = Strike30(LeatherVictim(), Weapon(new WeaponComponentData { WeaponClass = weaponClass }), collision);
            Assert.Equal((inflicted, absorbed), (result.InflictedDamage, result.AbsorbedByArmor));
        }

        // Against a shield a melee pierce or blunt blow counts half, a javelin a quarter, a throwing axe
        // or a shield-piercing missile half, any other missile a tenth; a bonus against shields doubles.
        [Theory]
        [InlineData(false, WeaponClass.Undefined, WeaponFlags.None, DamageTypes.Pierce, 8)]
        [InlineData(false, WeaponClass.Undefined, WeaponFlags.None, DamageTypes.Blunt, 8)]
        [InlineData(false, WeaponClass.Undefined, WeaponFlags.BonusAgainstShield, DamageTypes.Cut, 54)]
        [InlineData(true, WeaponClass.Javelin, WeaponFlags.None, DamageTypes.Pierce, 4)]
        [InlineData(true, WeaponClass.ThrowingAxe, WeaponFlags.None, DamageTypes.Pierce, 8)]
        [InlineData(true, WeaponClass.Undefined, WeaponFlags.CanPenetrateShield, DamageTypes.Pierce, 8)]
        [InlineData(true, WeaponClass.Undefined, WeaponFlags.None, DamageTypes.Pierce, 1)]
        public void ShieldDamageByWeapon(bool missile, WeaponClass weaponClass, WeaponFlags flags, DamageTypes damageType, int inflicted)
        {
            AttackCollisionData collision = Hit(damageType);
            collision.AttackBlockedWithShield = true;
            collision.IsMissile = missile;
            collision.MissileTotalDamage = 30f;
            ItemObject weapon = Weapon(new WeaponComponentData { WeaponClass = weaponClass, WeaponFlags = flags });
            AttackCollisionData result = missile ? _game.Collide(_attacker, LeatherVictim(), weapon, collision) : Strike30(LeatherVictim(), weapon, collision);
            Assert.Equal(inflicted, result.InflictedDamage);
        }

        // A cut threshold of 10, doubled, reaches 20: from there the shrug-off is certain at or below
        // it, and a horse charge never shrugs off.
        [Fact]
        public void ShrugOffBelowTheThreshold()
        {
            ManagedParameters.Instance.SetManagedParameter(ManagedParametersEnum.DamageInterruptAttackThresholdCut, 10f);
            Agent victim = LeatherVictim();
            Blow blow = new Blow { DamageType = DamageTypes.Cut };
            Assert.True(MissionCombatMechanicsHelper.DecideAgentShrugOffBlow(victim, new AttackCollisionData { BaseMagnitude = 20f, InflictedDamage = 10 }, in blow));
            Assert.False(MissionCombatMechanicsHelper.DecideAgentShrugOffBlow(victim, new AttackCollisionData { BaseMagnitude = 20.5f, InflictedDamage = 10 }, in blow));
            Assert.False(MissionCombatMechanicsHelper.DecideAgentShrugOffBlow(victim, new AttackCollisionData { BaseMagnitude = 5f, IsHorseCharge = true }, in blow));
        }

        // The knock-back band is 18..30; a missile counts a third.
        [Fact]
        public void KnockBackAtTheEndsOfItsBand()
        {
            Assert.False(KnockedBack(new AttackCollisionData { BaseMagnitude = 18f }));
            Assert.True(KnockedBack(new AttackCollisionData { BaseMagnitude = 30f }));
            Assert.False(KnockedBack(new AttackCollisionData { BaseMagnitude = 54f, IsMissile = true }));
        }

        private bool KnockedBack(AttackCollisionData collision)
        {
            Blow blow = default(Blow);
            return MissionGameModels.Current.AgentApplyDamageModel.DecideAgentKnockedBackByBlow(_attacker, LeatherVictim(), ref collision, null, ref blow);
        }

        // The knock-down band is 30..40, moved to 35..50 by 100 Athletics.
        [Fact]
        public void KnockDownBandMovesWithAthletics()
        {
            BasicCharacterObject athlete = new BasicCharacterObject();
            athlete.SetSkillValue(DefaultSkills.Athletics, 100);
            Assert.True(KnockedDown(LeatherVictim(), 40f));
            Assert.False(KnockedDown(_game.Spawn(athlete, BattleSideEnum.Defender), 34.9f));
            Assert.True(KnockedDown(_game.Spawn(athlete, BattleSideEnum.Defender), 50f));
        }

        private bool KnockedDown(Agent victim, float magnitude)
        {
            AttackCollisionData collision = new AttackCollisionData { BaseMagnitude = magnitude };
            Blow blow = default(Blow);
            return MissionGameModels.Current.AgentApplyDamageModel.DecideAgentKnockedDownByBlow(_attacker, victim, ref collision, null, ref blow);
        }

        // The dismount band is 30..40, moved to 35..50 by 100 Riding.
        [Fact]
        public void DismountBandMovesWithRiding()
        {
            BasicCharacterObject rider = new BasicCharacterObject();
            rider.SetSkillValue(DefaultSkills.Riding, 100);
            Agent horseman = _game.Spawn(rider, BattleSideEnum.Defender);
            Assert.True(Dismounted(LeatherVictim(), 40f));
            Assert.False(Dismounted(horseman, 34.9f));
            Assert.True(Dismounted(horseman, 50f));
        }

        private bool Dismounted(Agent victim, float magnitude)
        {
            Blow blow = default(Blow);
            return MissionCombatMechanicsHelper.DecideAgentDismountedByBlow(_attacker, victim, new AttackCollisionData { BaseMagnitude = magnitude }, null, in blow);
        }
    }
}
