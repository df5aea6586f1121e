// Plain stand-in of the host game: only the battle types and members that src/ uses, and the calls
// the game makes into them. Where src/ replaces a method, the stand-in's own body is plain: the
// figures of a battle are worked out by src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SandBox.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ModuleManager;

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

    // The game's part of loading a module: it reads Modules/<moduleId>/SubModule.xml, loads the DLL
    // each sub module names and creates its class, then starts them.
    public static class Module
    {
        public static void LoadModule(string moduleId)
        {
            string fullPath = BasePath.Name + "Modules/" + moduleId;
            ModuleInfo moduleInfo = new ModuleInfo();
            moduleInfo.LoadWithFullPath(fullPath);
            List<MBSubModuleBase> subModules = moduleInfo.SubModules.Select(subModule => (MBSubModuleBase)Activator.CreateInstance(
                Assembly.LoadFrom(fullPath + "/bin/Win64_Shipping_Client/" + subModule.DLLName).GetType(subModule.SubModuleClassType, true), true)).ToList();
            subModules.ForEach(subModule => subModule.OnSubModuleLoad());
            subModules.ForEach(subModule => subModule.OnBeforeInitialModuleScreenSetAsRoot());
        }
    }

    public class MissionGameModels
    {
        internal MissionGameModels(IEnumerable<GameModel> models)
        {
            AgentStatCalculateModel = models.OfType<SandboxAgentStatCalculateModel>().FirstOrDefault();
            AgentApplyDamageModel = models.OfType<SandboxAgentApplyDamageModel>().FirstOrDefault();
        }

        public static MissionGameModels Current { get; internal set; }

        public SandboxAgentStatCalculateModel AgentStatCalculateModel { get; }

        public SandboxAgentApplyDamageModel AgentApplyDamageModel { get; }
    }

    public class DefaultMissionDifficultyModel : GameModel
    {
    }

    public class DefaultAgentDecideKilledOrUnconsciousModel : GameModel
    {
    }

    public class DefaultFormationArrangementModel : GameModel
    {
    }

    public enum ManagedParametersEnum
    {
        FistFightDamageMultiplier,
        ThrustHitWithArmDamageMultiplier,
        SwingHitWithArmDamageMultiplier,
        ShieldRightStanceBlockDamageMultiplier,
        ShieldCorrectSideBlockDamageMultiplier,
        DamageInterruptAttackThresholdCut,
        DamageInterruptAttackThresholdPierce,
        DamageInterruptAttackThresholdBlunt
    }

    public class ManagedParameters
    {
        private readonly Dictionary<ManagedParametersEnum, float> _parameters = new Dictionary<ManagedParametersEnum, float>();

        public static ManagedParameters Instance { get; } = new ManagedParameters();

        // A parameter that was never set is 1.
        public float GetManagedParameter(ManagedParametersEnum managedParameterType) => _parameters.TryGetValue(managedParameterType, out float value) ? value : 1f;

        public void SetManagedParameter(ManagedParametersEnum managedParameterType, float newValue) => _parameters[managedParameterType] = newValue;
    }

    public class MPPerkObject
    {
        public class MPPerkHandler
        {
            public float GetDamageInterruptionThreshold() => 0f;
        }

        // A custom battle has no multiplayer perks.
        public static MPPerkHandler GetPerkHandler(Agent agent) => null;
    }

    [Flags]
    public enum AgentFlag
    {
        None = 0,
        CanBeCharged = 1,
        CanRide = 2
    }

    public class AgentDrivenProperties
    {
        private readonly float[] _statValues = new float[2];

        public float AttributeShieldMissileCollisionBodySizeAdder
        {
            get => _statValues[0];
            set => _statValues[0] = value;
        }

        public float MountChargeDamage
        {
            get => _statValues[1];
            set => _statValues[1] = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float[] UpdateDrivenProperties(Agent agent)
        {
            MissionGameModels.Current.AgentStatCalculateModel.UpdateAgentStats(agent, this);
            return _statValues;
        }
    }

    public class Agent
    {
        private AgentFlag _agentFlags;

        internal Agent(BasicCharacterObject character, Equipment spawnEquipment, BattleSideEnum side)
        {
            Character = character;
            SpawnEquipment = spawnEquipment;
            Side = side;
        }

        public enum MortalityState
        {
            Mortal,
            Invulnerable
        }

        public enum UsageDirection
        {
            None,
            AttackUp,
            AttackDown,
            AttackLeft,
            AttackRight
        }

        // A mount has no character of its own.
        public BasicCharacterObject Character { get; }

        public Equipment SpawnEquipment { get; }

        public BattleSideEnum Side { get; }

        public bool IsMount => Character == null;

        public Agent RiderAgent { get; internal set; }

        public Agent MountAgent { get; internal set; }

        public Formation Formation { get; internal set; }

        public AgentDrivenProperties AgentDrivenProperties { get; } = new AgentDrivenProperties();

        public MortalityState CurrentMortalityState { get; set; }

        public bool IsMainAgent { get; set; }

        public float Health { get; set; } = 100f;

        public Vec3 Position { get; set; }

        public Vec2 Velocity { get; set; }

        public Vec2 MovementDirection { get; set; }

        // The last blow registered on this agent.
        public Blow LastBlow { get; internal set; }

        public bool IsFriendOf(Agent agent) => Side == agent.Side;

        public AgentFlag GetAgentFlags() => _agentFlags;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAgentFlags(AgentFlag agentFlags)
        {
            _agentFlags = agentFlags;
        }

        public void UpdateAgentProperties()
        {
            AgentDrivenProperties.UpdateDrivenProperties(this);
        }

        internal MissionWeapon GetShield()
        {
            for (EquipmentIndex index = EquipmentIndex.WeaponItemBeginSlot; index < EquipmentIndex.NumAllWeaponSlots; index++)
            {
                if (SpawnEquipment[index].Item?.PrimaryWeapon?.IsShield == true)
                {
                    return new MissionWeapon(SpawnEquipment[index].Item);
                }
            }
            return MissionWeapon.Invalid;
        }

        internal float GetArmorAt(BoneBodyPartType bodyPart)
        {
            if (IsMount)
            {
                return SpawnEquipment[EquipmentIndex.HorseHarness].Item?.ArmorComponent.BodyArmor ?? 0;
            }
            switch (bodyPart)
            {
                case BoneBodyPartType.Head:
                case BoneBodyPartType.Neck:
                    return SpawnEquipment.GetHeadArmorSum();
                case BoneBodyPartType.ArmLeft:
                case BoneBodyPartType.ArmRight:
                    return SpawnEquipment.GetArmArmorSum();
                case BoneBodyPartType.Legs:
                    return SpawnEquipment.GetLegArmorSum();
                default:
                    return SpawnEquipment.GetHumanBodyArmorSum();
            }
        }
    }

    public class Formation
    {
        private readonly List<Agent> _units = new List<Agent>();
        private Agent _captain;

        public Agent Captain
        {
            get => _captain;
            set
            {
                _captain = value;
                OnCaptainChanged();
            }
        }

        public void AddUnit(Agent unit)
        {
            _units.Add(unit);
            unit.Formation = this;
        }

        public void ApplyActionOnEachUnit(Action<Agent> action, Agent ignoreAgent = null)
        {
            foreach (Agent unit in _units.Where(unit => unit != ignoreAgent))
            {
                action(unit);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCaptainChanged()
        {
        }
    }

    public struct MissionWeapon
    {
        public static readonly MissionWeapon Invalid = default(MissionWeapon);

        public MissionWeapon(ItemObject item)
        {
            Item = item;
        }

        public ItemObject Item { get; }

        public WeaponComponentData CurrentUsageItem => Item?.PrimaryWeapon;

        public bool IsEmpty => Item == null;

        public int GetGetModifiedArmorForCurrentUsage() => CurrentUsageItem.BodyArmor;
    }

    public struct CombatLogData
    {
    }

    public enum StrikeType
    {
        Swing,
        Thrust
    }

    // What the engine reports of one collision, and what the mission works out of it.
    public struct AttackCollisionData
    {
        public bool IsMissile;
        public bool IsHorseCharge;
        public bool IsFallDamage;
        public bool IsAlternativeAttack;
        public bool AttackBlockedWithShield;
        public bool CorrectSideShieldBlock;
        public bool CollidedWithShieldOnBack;
        public StrikeType StrikeType;
        public Agent.UsageDirection AttackDirection;
        public int DamageType;
        public BoneBodyPartType VictimHitBodyPart;
        public float AttackProgress;
        public float CollisionDistanceOnWeapon;
        public Vec3 WeaponBlowDir;
        public Vec3 CollisionGlobalPosition;
        public Vec3 MissileVelocity;
        public float MissileTotalDamage;
        public float MissileStartingBaseSpeed;
        public float BaseMagnitude;
        public float MovementSpeedDamageModifier;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public int AbsorbedByArmor;
    }

    public struct AttackInformation
    {
        public Agent AttackerAgent;
        public BasicCharacterObject AttackerAgentCharacter;
        public BasicCharacterObject AttackerCaptainCharacter;
        public BasicCharacterObject VictimAgentCharacter;
        public BasicCharacterObject VictimCaptainCharacter;
        public bool DoesAttackerHaveMountAgent;
        public bool DoesVictimHaveMountAgent;
        public bool IsVictimAgentMount;
        public bool IsVictimAgentNull;
        public bool IsVictimAgentLeftStance;
        public bool CanGiveDamageToAgentShield;
        public float ArmorAmountFloat;
        public WeaponComponentData ShieldOnBack;
        public MissionWeapon VictimShield;
        public AgentFlag VictimAgentFlag;
        public float VictimAgentAbsorbedDamageRatio;
        public float DamageMultiplierOfBone;
        public float CombatDifficultyMultiplier;
        public Vec3 AttackerAgentCurrentWeaponOffset;
        public Vec2 AttackerAgentMovementDirection;
        public Vec3 VictimAgentPosition;
        public float AttackerAgentMountChargeDamageProperty;
    }

    public static class CombatStatCalculator
    {
        /// <summary>
        /// Always 0 here; the game's calculator works a swing's magnitude out of its speed, impact
        /// point, weight, length, inertia and centre of mass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateStrikeMagnitudeForSwing(float swingSpeed, float impactPointAsPercent, float weaponWeight, float weaponLength, float weaponInertia, float weaponCoM, float extraLinearSpeed) => 0f;

        /// <summary>
        /// Always 0 here; the game's calculator works a thrust's magnitude out of its speed, weight
        /// and the bearer's extra speed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateStrikeMagnitudeForThrust(float thrustWeaponSpeed, float weaponWeight, float extraLinearSpeed, bool isThrown) => 0f;

        // Plain: the kinetic energy of a weapon held still as its bearer moves.
        public static float CalculateBaseBlowMagnitudeForPassiveUsage(float weaponWeight, float extraLinearSpeed) => 0.5f * weaponWeight * extraLinearSpeed * extraLinearSpeed;
    }

    public static class MissionCombatMechanicsHelper
    {
        // Plain: the speed graph follows the attack's progress.
        private static float SpeedGraphFunction(float progress, StrikeType strikeType, Agent.UsageDirection attackDir) => progress;

        // The strike magnitude of the swing or thrust at its speed rating scaled by the speed graph.
        public static float CalculateBaseMeleeBlowMagnitude(in AttackInformation attackInformation, in MissionWeapon weapon, StrikeType strikeType, float progressEffect, float impactPointAsPercent, float exraLinearSpeed, bool doesAttackerHaveMount)
        {
            WeaponComponentData usage = weapon.CurrentUsageItem;
            return strikeType == StrikeType.Thrust
                ? CombatStatCalculator.CalculateStrikeMagnitudeForThrust(progressEffect * usage.ThrustSpeed, weapon.Item.Weight, exraLinearSpeed, false)
                : CombatStatCalculator.CalculateStrikeMagnitudeForSwing(progressEffect * usage.SwingSpeed, impactPointAsPercent, weapon.Item.Weight, usage.GetRealWeaponLength(), usage.Inertia, usage.CenterOfMass, exraLinearSpeed);
        }

        /// <summary>
        /// Both magnitudes are 0 here; the game's helper works them out of the charge damage and
        /// the speeds of horse and victim.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeBlowMagnitudeFromHorseCharge(in AttackInformation attackInformation, in AttackCollisionData acd, Vec2 attackerAgentVelocity, Vec2 victimAgentVelocity, out float baseMagnitude, out float specialMagnitude)
        {
            baseMagnitude = specialMagnitude = 0f;
        }

        /// <summary>
        /// Every out value is 0 here; the game's helper works the melee magnitudes and speed bonus
        /// out of the weapon, the strike and the speeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeBlowMagnitudeMelee(in AttackInformation attackInformation, in AttackCollisionData acd, float momentumRemaining, bool cancelDamage, bool hitWithAnotherBone, StrikeType strikeType, Agent.UsageDirection attackDirection, in MissionWeapon weapon, bool attackerIsDoingPassiveAttack, Vec2 attackerVelocity, Vec2 victimVelocity, out float baseMagnitude, out float specialMagnitude, out float movementSpeedDamageModifier, out int speedBonusInt)
        {
            baseMagnitude = specialMagnitude = movementSpeedDamageModifier = 0f;
            speedBonusInt = 0;
        }

        /// <summary>
        /// Both magnitudes are 0 here; the game's helper works them out of the missile and its
        /// remaining momentum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeBlowMagnitudeMissile(in AttackInformation attackInformation, in AttackCollisionData acd, in MissionWeapon weapon, float momentumRemaining, in Vec2 victimVelocity, out float baseMagnitude, out float specialMagnitude)
        {
            baseMagnitude = specialMagnitude = 0f;
        }

        /// <summary>
        /// No damage and no absorbed armour here; the game's helper weighs the magnitude against
        /// the victim's armour to split the two.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeBlowDamage(in AttackInformation attackInformation, in AttackCollisionData attackCollisionData, WeaponComponentData attackerWeapon, DamageTypes damageType, float magnitude, int speedBonus, bool cancelDamage, out int inflictedDamage, out int absorbedByArmor)
        {
            inflictedDamage = absorbedByArmor = 0;
        }

        /// <summary>
        /// No damage here; the game's helper works the shield's damage out of the blow's magnitude.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComputeBlowDamageOnShield(in AttackInformation attackInformation, in AttackCollisionData attackCollisionData, WeaponComponentData attackerWeapon, float blowMagnitude, out int inflictedDamage)
        {
            inflictedDamage = 0;
        }

        /// <summary>
        /// This and the three deciders below always give false here, so no blow is shrugged off,
        /// knocks back, knocks down or dismounts; the game's helper decides each from the blow and
        /// the agents.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DecideAgentShrugOffBlow(Agent victimAgent, AttackCollisionData collisionData, in Blow blow) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DecideAgentKnockedBackByBlow(Agent attackerAgent, Agent victimAgent, in AttackCollisionData collisionData, WeaponComponentData attackerWeapon, in Blow blow) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DecideAgentKnockedDownByBlow(Agent attackerAgent, Agent victimAgent, in AttackCollisionData collisionData, WeaponComponentData attackerWeapon, in Blow blow) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DecideAgentDismountedByBlow(Agent attackerAgent, Agent victimAgent, in AttackCollisionData collisionData, WeaponComponentData attackerWeapon, in Blow blow) => false;
    }

    public class Mission
    {
        // Creates the agent, and its mount when it has a horse; the mount takes the rider's side.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Agent SpawnAgent(BasicCharacterObject character, BattleSideEnum side)
        {
            Agent agent = new Agent(character, character.Equipment, side);
            if (!character.Equipment.Horse.IsEmpty)
            {
                Equipment mountEquipment = new Equipment();
                mountEquipment[EquipmentIndex.Horse] = character.Equipment.Horse;
                mountEquipment[EquipmentIndex.HorseHarness] = character.Equipment[EquipmentIndex.HorseHarness];
                agent.MountAgent = new Agent(null, mountEquipment, side) { RiderAgent = agent };
                Initialize(agent.MountAgent);
            }
            Initialize(agent);
            return agent;
        }

        private static void Initialize(Agent agent)
        {
            agent.SetAgentFlags(AgentFlag.None);
            agent.UpdateAgentProperties();
        }

        // Called when a mount runs into an agent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChargeDamageCallback(ref AttackCollisionData collisionData, Blow blow, Agent attacker, Agent victim)
        {
        }

        // Works out the blow of one collision: its magnitude, then its damage, into the collision data.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetAttackCollisionResults(Agent attackerAgent, Agent victimAgent, GameEntity hitObject, float momentumRemaining, in MissionWeapon attackerWeapon, bool crushedThrough, bool cancelDamage, bool crushedThroughWithoutAgentCollision, ref AttackCollisionData attackCollisionData, out WeaponComponentData shieldOnBack, out CombatLogData combatLog)
        {
            MissionWeapon victimShield = victimAgent.GetShield();
            // Several fields take fixed values here: the shield can always take damage, and the
            // absorbed damage ratio, bone multiplier and difficulty multiplier are all 1; the
            // game's mission takes such values from the agents and its models.
            AttackInformation attackInformation = new AttackInformation
            {
                AttackerAgent = attackerAgent,
                AttackerAgentCharacter = attackerAgent.Character,
                AttackerCaptainCharacter = attackerAgent.Formation?.Captain?.Character,
                VictimAgentCharacter = victimAgent.Character,
                VictimCaptainCharacter = victimAgent.Formation?.Captain?.Character,
                DoesAttackerHaveMountAgent = attackerAgent.MountAgent != null,
                DoesVictimHaveMountAgent = victimAgent.MountAgent != null,
                IsVictimAgentMount = victimAgent.IsMount,
                CanGiveDamageToAgentShield = true,
                ArmorAmountFloat = victimAgent.GetArmorAt(attackCollisionData.VictimHitBodyPart),
                ShieldOnBack = victimShield.CurrentUsageItem,
                VictimShield = victimShield,
                VictimAgentFlag = victimAgent.GetAgentFlags(),
                VictimAgentAbsorbedDamageRatio = 1f,
                DamageMultiplierOfBone = 1f,
                CombatDifficultyMultiplier = 1f,
                AttackerAgentMovementDirection = attackerAgent.MovementDirection,
                VictimAgentPosition = victimAgent.Position,
                AttackerAgentMountChargeDamageProperty = attackerAgent.AgentDrivenProperties.MountChargeDamage
            };
            float baseMagnitude;
            float specialMagnitude;
            float movementSpeedDamageModifier = 0f;
            int speedBonus = 0;
            if (attackCollisionData.IsHorseCharge)
            {
                MissionCombatMechanicsHelper.ComputeBlowMagnitudeFromHorseCharge(in attackInformation, in attackCollisionData, attackerAgent.Velocity, victimAgent.Velocity, out baseMagnitude, out specialMagnitude);
            }
            else if (attackCollisionData.IsMissile)
            {
                MissionCombatMechanicsHelper.ComputeBlowMagnitudeMissile(in attackInformation, in attackCollisionData, in attackerWeapon, momentumRemaining, victimAgent.Velocity, out baseMagnitude, out specialMagnitude);
            }
            else
            {
                MissionCombatMechanicsHelper.ComputeBlowMagnitudeMelee(in attackInformation, in attackCollisionData, momentumRemaining, cancelDamage, false, attackCollisionData.StrikeType, attackCollisionData.AttackDirection, in attackerWeapon, false, attackerAgent.Velocity, victimAgent.Velocity, out baseMagnitude, out specialMagnitude, out movementSpeedDamageModifier, out speedBonus);
            }
            int inflictedDamage;
            int absorbedByArmor = 0;
            if (attackCollisionData.AttackBlockedWithShield)
            {
                MissionCombatMechanicsHelper.ComputeBlowDamageOnShield(in attackInformation, in attackCollisionData, attackerWeapon.CurrentUsageItem, specialMagnitude, out inflictedDamage);
            }
            else
            {
                MissionCombatMechanicsHelper.ComputeBlowDamage(in attackInformation, in attackCollisionData, attackerWeapon.CurrentUsageItem, (DamageTypes)attackCollisionData.DamageType, specialMagnitude, speedBonus, cancelDamage, out inflictedDamage, out absorbedByArmor);
            }
            attackCollisionData.BaseMagnitude = baseMagnitude;
            attackCollisionData.MovementSpeedDamageModifier = movementSpeedDamageModifier;
            attackCollisionData.InflictedDamage = inflictedDamage;
            attackCollisionData.AbsorbedByArmor = absorbedByArmor;
            shieldOnBack = attackCollisionData.CollidedWithShieldOnBack ? attackInformation.ShieldOnBack : null;
            combatLog = default(CombatLogData);
        }

        // Applies a blow to its victim.
        private void RegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData, in MissionWeapon attackerWeapon, ref CombatLogData combatLogData)
        {
            // Only takes the damage off health, which can fall below 0, and keeps the blow; the
            // game's mission goes on to handle the victim's death and reaction.
            victim.Health -= b.InflictedDamage;
            victim.LastBlow = b;
        }
    }
}

namespace TaleWorlds.MountAndBlade.CustomBattle
{
    public class CustomGame
    {
        // Starting a custom battle: the battle's models are the ones InitializeGameModels gives the starter.
        public Mission StartBattle()
        {
            BasicGameStarter basicGameStarter = new BasicGameStarter();
            InitializeGameModels(basicGameStarter);
            Game.Current = new Game { BasicModels = new BasicGameModels(basicGameStarter.Models) };
            MissionGameModels.Current = new MissionGameModels(basicGameStarter.Models);
            return new Mission();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void InitializeGameModels(IGameStarter basicGameStarter)
        {
        }
    }

    public class CustomBattleApplyWeatherEffectsModel : GameModel
    {
    }

    public class CustomBattleAutoBlockModel : GameModel
    {
    }

    public class CustomBattleBannerBearersModel : GameModel
    {
    }

    public class CustomBattleMoraleModel : GameModel
    {
    }
}
