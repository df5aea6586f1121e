// Plain stand-in of the host game: only the core types and members that src/ uses, and what its
// own plain calls need. Items, characters and equipment are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.Localization;

namespace TaleWorlds.Core
{
    public enum BattleSideEnum
    {
        Defender,
        Attacker
    }

    public static class GameTexts
    {
        /// <summary>
        /// Gives a text holding the id itself; the game's GameTexts looks the id up among the texts
        /// it has loaded.
        /// </summary>
        public static TextObject FindText(string id) => new TextObject(id);
    }

    public class SkillObject
    {
    }

    public static class DefaultSkills
    {
        public static readonly SkillObject Athletics = new SkillObject();
        public static readonly SkillObject Riding = new SkillObject();
    }

    public class BasicCharacterObject
    {
        private readonly Dictionary<SkillObject, int> _skills = new Dictionary<SkillObject, int>();

        public Equipment Equipment { get; } = new Equipment();

        public int GetSkillValue(SkillObject skill) => _skills.TryGetValue(skill, out int value) ? value : 0;

        public void SetSkillValue(SkillObject skill, int value) => _skills[skill] = value;

        public virtual float GetPower() => 0f;
    }

    public enum EquipmentIndex
    {
        None = -1,
        WeaponItemBeginSlot = 0,
        NumAllWeaponSlots = 5,
        Head = 5,
        Body,
        Leg,
        Gloves,
        Cape,
        Horse,
        HorseHarness,
        NumEquipmentSetSlots
    }

    public struct EquipmentElement
    {
        public EquipmentElement(ItemObject item)
        {
            Item = item;
        }

        public ItemObject Item { get; }

        public bool IsEmpty => Item == null;
    }

    public class Equipment
    {
        private readonly EquipmentElement[] _items = new EquipmentElement[(int)EquipmentIndex.NumEquipmentSetSlots];

        public EquipmentElement this[EquipmentIndex index]
        {
            get => _items[(int)index];
            set => _items[(int)index] = value;
        }

        public EquipmentElement Horse => this[EquipmentIndex.Horse];

        public float GetHeadArmorSum() => GetArmorSum(armor => armor.HeadArmor);

        public float GetHumanBodyArmorSum() => GetArmorSum(armor => armor.BodyArmor);

        public float GetArmArmorSum() => GetArmorSum(armor => armor.ArmArmor);

        public float GetLegArmorSum() => GetArmorSum(armor => armor.LegArmor);

        // Worn armour: the human slots, or a mount's harness.
        public float GetTotalWeightOfArmor(bool forHuman) => Slots(forHuman).Sum(item => item.Weight);

        private float GetArmorSum(Func<ArmorComponent, int> armorOfPart) => Slots(true).Sum(item => armorOfPart(item.ArmorComponent));

        private IEnumerable<ItemObject> Slots(bool forHuman)
        {
            EquipmentIndex last = forHuman ? EquipmentIndex.Cape : EquipmentIndex.HorseHarness;
            for (EquipmentIndex index = forHuman ? EquipmentIndex.Head : EquipmentIndex.HorseHarness; index <= last; index++)
            {
                if (!this[index].IsEmpty)
                {
                    yield return this[index].Item;
                }
            }
        }
    }

    public class ItemObject
    {
        public float Weight { get; set; }

        public float Effectiveness { get; set; }

        public SkillObject RelevantSkill { get; set; }

        public WeaponComponentData PrimaryWeapon { get; set; }

        public ArmorComponent ArmorComponent { get; set; }

        public HorseComponent HorseComponent { get; set; }
    }

    public class ArmorComponent
    {
        public enum ArmorMaterialTypes
        {
            None,
            Cloth,
            Leather,
            Chainmail,
            Plate
        }

        public ArmorMaterialTypes MaterialType { get; set; }

        public int HeadArmor { get; set; }

        public int BodyArmor { get; set; }

        public int ArmArmor { get; set; }

        public int LegArmor { get; set; }
    }

    public class HorseComponent
    {
        public int ChargeDamage { get; set; }
    }

    public class WeaponComponent
    {
        public List<WeaponComponentData> Weapons { get; } = new List<WeaponComponentData>();
    }

    // One usage of a weapon. Lengths are in centimetres, speeds are ratings.
    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; set; }

        public WeaponFlags WeaponFlags { get; set; }

        public bool IsRangedWeapon { get; set; }

        public bool IsAmmo { get; set; }

        public bool IsShield { get; set; }

        public int ThrustDamage { get; set; }

        public DamageTypes ThrustDamageType { get; set; }

        public int ThrustSpeed { get; set; }

        public float ThrustDamageFactor { get; set; } = 1f;

        public int SwingDamage { get; set; }

        public DamageTypes SwingDamageType { get; set; }

        public int SwingSpeed { get; set; }

        public float SwingDamageFactor { get; set; } = 1f;

        public int WeaponLength { get; set; }

        public float Inertia { get; set; }

        public float CenterOfMass { get; set; }

        // A shield's armour.
        public int BodyArmor { get; set; }

        public float GetRealWeaponLength() => WeaponLength * 0.01f;
    }

    [Flags]
    public enum WeaponFlags
    {
        None = 0,
        NotUsableWithTwoHand = 1,
        CanBlockRanged = 2,
        CanPenetrateShield = 4,
        BonusAgainstShield = 8
    }

    public static class WeaponFlagsExtensions
    {
        public static bool HasAnyFlag(this WeaponFlags flags, WeaponFlags flag) => (flags & flag) != 0;
    }

    public enum WeaponClass
    {
        Undefined,
        Dagger,
        OneHandedSword,
        TwoHandedSword,
        OneHandedAxe,
        TwoHandedAxe,
        Mace,
        Pick,
        TwoHandedMace,
        OneHandedPolearm,
        TwoHandedPolearm,
        LowGripPolearm,
        ThrowingAxe,
        ThrowingKnife,
        Javelin
    }

    public enum DamageTypes
    {
        Cut,
        Pierce,
        Blunt
    }

    public enum BoneBodyPartType
    {
        None = -1,
        Head,
        Neck,
        Chest,
        Abdomen,
        ShoulderLeft,
        ShoulderRight,
        ArmLeft,
        ArmRight,
        Legs
    }

    [Flags]
    public enum BlowFlags
    {
        None = 0,
        KnockBack = 1,
        KnockDown = 2
    }

    public struct Blow
    {
        public float BaseMagnitude;
        public float MovementSpeedDamageModifier;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public float AbsorbedByArmor;
        public bool DamageCalculated;
        public BlowFlags BlowFlag;
        public DamageTypes DamageType;
    }

    public abstract class GameModel
    {
    }

    public interface IGameStarter
    {
        void AddModel(GameModel gameModel);
    }

    public class BasicGameStarter : IGameStarter
    {
        public List<GameModel> Models { get; } = new List<GameModel>();

        public void AddModel(GameModel gameModel) => Models.Add(gameModel);
    }

    public class BasicGameModels
    {
        public BasicGameModels(IEnumerable<GameModel> models)
        {
            StrikeMagnitudeModel = models.OfType<DefaultStrikeMagnitudeModel>().FirstOrDefault();
        }

        public DefaultStrikeMagnitudeModel StrikeMagnitudeModel { get; }
    }

    public class Game
    {
        public static Game Current { get; internal set; }

        public BasicGameModels BasicModels { get; internal set; }
    }

    // Plain: a missile strikes with its damage, and armour counts as it is.
    public class DefaultStrikeMagnitudeModel : GameModel
    {
        /// <summary>
        /// Gives the missile damage unchanged, whatever the speeds; the game's model also weighs
        /// the missile's speed.
        /// </summary>
        public float CalculateStrikeMagnitudeForMissile(BasicCharacterObject attackerCharacter, BasicCharacterObject attackerCaptainCharacter, float missileDamage, float missileSpeed, float missileStartingSpeed, WeaponComponentData currentUsageWeaponComponent) => missileDamage;

        public float CalculateAdjustedArmorForBlow(float baseArmor, BasicCharacterObject attackerCharacter, BasicCharacterObject attackerCaptainCharacter, BasicCharacterObject victimCharacter, BasicCharacterObject victimCaptainCharacter, WeaponComponentData weaponComponent) => baseArmor;
    }

    public class DefaultItemValueModel : GameModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateTierMeleeWeapon(WeaponComponent weaponComponent) => 0f;

        private float GetFactor(DamageTypes damageType) => 1f;
    }

    public class DefaultRidingModel : GameModel
    {
    }

    public class DefaultItemPickupModel : GameModel
    {
    }

    public class DefaultDamageParticleModel : GameModel
    {
    }
}
