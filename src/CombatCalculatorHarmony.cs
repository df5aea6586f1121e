/*
 * Replaces the game's combat arithmetic through Harmony patches: blow magnitude for melee and
 * missiles, damage through armour and to shields, and strike magnitude for swings and thrusts.
 * Most patches are prefixes that fill every result themselves and return false, so the game's own
 * method is skipped. The shrug-off prefix also returns false, while the knockback, knockdown and
 * dismount postfixes only add a random chance on top of the game's answer. The blow damage prefix
 * looks up armour material from the victim that the Mission prefix last stored in a shared static
 * field. That prefix is only attached once MissionPatch.Init has been called, and it must have run
 * for the current hit.
 */
using HarmonyLib;
using System;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using SandBox;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.MountAndBlade;

namespace DrasticBattle
{
    /// <summary>
    /// Container for the nested patch classes. It holds no state, and the constructor does nothing.
    /// </summary>
    internal class CombatCalculatorHarmony
    {
        public CombatCalculatorHarmony() 
        {
        }

        /// <summary>
        /// Patches on MissionCombatMechanicsHelper. All of them share the cached reflection handle,
        /// the random generator, and the private helpers and DamageCalculator below.
        /// </summary>
        [HarmonyPatch(typeof(MissionCombatMechanicsHelper))]
        public static class MissionCombatMechanicsHelperPatch
        {
            /// <summary>
            /// Handle on the game's private static SpeedGraphFunction, looked up once when the
            /// class is initialised. GetMethod returns null if no such method exists, and every
            /// Invoke below would then fail.
            /// </summary>
            private static MethodInfo MethodSpeedGraphFunction = typeof(MissionCombatMechanicsHelper)
                    .GetMethod("SpeedGraphFunction", BindingFlags.NonPublic | BindingFlags.Static);

            /// <summary>
            /// Returning false skips the game's ComputeBlowMagnitudeMelee. Every out value the
            /// caller sees is the one set in this method.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.ComputeBlowMagnitudeMelee))]
            private static bool ComputeBlowMagnitudeMeleePrefix(
            in AttackInformation attackInformation,
            in AttackCollisionData acd,
            float momentumRemaining,
            bool cancelDamage,
            bool hitWithAnotherBone,
            StrikeType strikeType,
            Agent.UsageDirection attackDirection,
            in MissionWeapon weapon,
            bool attackerIsDoingPassiveAttack,
            Vec2 attackerVelocity,
            Vec2 victimVelocity,
            out float baseMagnitude,
            out float specialMagnitude,
            out float movementSpeedDamageModifier,
            out int speedBonusInt)
            {
                Vec3 attackerAgentCurrentWeaponOffset = attackInformation.AttackerAgentCurrentWeaponOffset;
                // All four outputs are zeroed first, because C# requires each out parameter to be
                // assigned before any of the early returns.
                movementSpeedDamageModifier = 0f;
                speedBonusInt = 0;
                specialMagnitude = 0f;
                baseMagnitude = 0f;
                // An alternative attack ignores weapon and speed, so the magnitude is simply 3 ×
                // momentumRemaining (momentum 0.5 gives 1.5), and the special magnitude matches
                // it.
                if (acd.IsAlternativeAttack)
                {
                    baseMagnitude = 3f * momentumRemaining;
                    specialMagnitude = baseMagnitude;
                    return false;
                }
                Vec3 weaponBlowDir = acd.WeaponBlowDir;
                Vec2 relativeVelocity = attackerVelocity - victimVelocity;
                // Normalize returns the relative speed and makes relativeVelocity a unit vector;
                // alignment then measures how well the blow direction lines up with the movement.
                float relativeSpeed = relativeVelocity.Normalize();
                float alignment = Vec2.DotProduct(weaponBlowDir.AsVec2, relativeVelocity);
                // Only a blow that follows the movement gets the +0.2 boost, capped at 1:
                // alignment 0.5 becomes 0.7, and 0.9 becomes 1. A negative alignment is left as
                // is, so speedAlongBlow turns negative when the blow runs against the relative
                // motion.
                if (alignment > 0f)
                {
                    alignment += 0.2f;
                    alignment = MathF.Min(alignment, 1f);
                }
                float speedAlongBlow = relativeSpeed * alignment;
                // An empty weapon is treated as a fist. Its magnitude is the attack-progress curve
                // × momentum × the fist fight multiplier, and the movement speed is ignored.
                if (weapon.IsEmpty)
                {
                    // The reflected call boxes the three arguments and unboxes the float result on
                    // every unarmed hit.
                    float progressEffect = (float)MethodSpeedGraphFunction.Invoke(null, new object[] { acd.AttackProgress, strikeType, attackDirection });
                    baseMagnitude = progressEffect * momentumRemaining * ManagedParameters.Instance.GetManagedParameter(ManagedParametersEnum.FistFightDamageMultiplier);
                    specialMagnitude = baseMagnitude;
                    return false;
                }
                float weaponSideSegmentLength = attackerAgentCurrentWeaponOffset.z;
                WeaponComponentData currentUsageItem = weapon.CurrentUsageItem;
                // The weapon's real length is extended by the z part of the attacker's current
                // weapon offset. That total is what the impact point is measured against.
                float realWeaponLength = currentUsageItem.GetRealWeaponLength() + weaponSideSegmentLength;
                // The collision distance is clamped to [-0.2, length] and divided by the length.
                // For example, length 1.2 and distance 0.9 give 0.75, and the result can go
                // slightly below zero.
                float impactPointAsPercent = MBMath.ClampFloat(acd.CollisionDistanceOnWeapon, -0.2f, realWeaponLength) / realWeaponLength;
                BasicCharacterObject attackerAgentCharacter = attackInformation.AttackerAgentCharacter;
                bool doesAttackerHaveMountAgent = attackInformation.DoesAttackerHaveMountAgent;
                // A passive attack does no damage unless a mount is involved on either side.
                // Otherwise the magnitude comes from the weapon's weight and speedAlongBlow.
                // Either way, the damage model gets the final say, even on a zero.
                if (attackerIsDoingPassiveAttack)
                {
                    if (!doesAttackerHaveMountAgent && !attackInformation.DoesVictimHaveMountAgent && !attackInformation.IsVictimAgentMount)
                    {
                        baseMagnitude = 0f;
                    }
                    else
                    {
                        baseMagnitude = CombatStatCalculator.CalculateBaseBlowMagnitudeForPassiveUsage(weapon.Item.Weight, speedAlongBlow);
                    }
                    baseMagnitude = MissionGameModels.Current.AgentApplyDamageModel.CalculatePassiveAttackDamage(attackerAgentCharacter, in acd, baseMagnitude);
                }
                else
                {
                    float progressEffect = (float)MethodSpeedGraphFunction.Invoke(null, new object[] { acd.AttackProgress, strikeType, attackDirection });
                    baseMagnitude = MissionCombatMechanicsHelper.CalculateBaseMeleeBlowMagnitude(in attackInformation, in weapon, strikeType, progressEffect, impactPointAsPercent, speedAlongBlow, doesAttackerHaveMountAgent);
                    // The speed bonus is only worked out for non-negative magnitudes past 0.7 on
                    // the progress curve. The second call repeats the first with zero speed, so
                    // the ratio isolates what movement added.
                    if (baseMagnitude >= 0f && progressEffect > 0.7f)
                    {
                        float baseMagnitudeWithoutSpeedBonus = MissionCombatMechanicsHelper.CalculateBaseMeleeBlowMagnitude(in attackInformation, in weapon, strikeType, progressEffect, impactPointAsPercent, 0f, doesAttackerHaveMountAgent);
                        movementSpeedDamageModifier = ComputeSpeedBonus(baseMagnitude, baseMagnitudeWithoutSpeedBonus);
                        // The bonus fraction becomes a rounded percentage, clamped to ±1000. For
                        // example, 30 against 25 gives 0.2, which becomes 20.
                        speedBonusInt = MathF.Round(100f * movementSpeedDamageModifier);
                        speedBonusInt = MBMath.ClampInt(speedBonusInt, -1000, 1000);
                    }
                }
                // Thrusts are scaled by momentum only when it exceeds 1, so lost momentum never
                // weakens them. Swings are always scaled, so momentum 0.6 cuts a swing to 60%.
                if (strikeType == StrikeType.Thrust)
                {
                    if (momentumRemaining > 1f)
                    {
                        baseMagnitude *= momentumRemaining;
                    }
                }
                else
                {
                    baseMagnitude *= momentumRemaining;
                }
                float managedParameterMultiplier = 1f;
                // A hit landed with another bone, rather than the weapon, uses the managed arm-hit
                // multiplier for that strike type. Otherwise the multiplier stays at 1.
                if (hitWithAnotherBone)
                {
                    if (strikeType == StrikeType.Thrust)
                    {
                        managedParameterMultiplier = ManagedParameters.Instance.GetManagedParameter(ManagedParametersEnum.ThrustHitWithArmDamageMultiplier);
                    }
                    else
                    {
                        managedParameterMultiplier = ManagedParameters.Instance.GetManagedParameter(ManagedParametersEnum.SwingHitWithArmDamageMultiplier);
                    }
                }
                baseMagnitude *= managedParameterMultiplier;
                // The attacker's weapon damage multiplier applies only when an attacker agent
                // exists. Without one, the magnitude passes through unchanged.
                if (attackInformation.AttackerAgent != null)
                {
                    float weaponDamageMultiplier = MissionGameModels.Current.AgentStatCalculateModel.GetWeaponDamageMultiplier(attackInformation.AttackerAgent, currentUsageItem);
                    baseMagnitude *= weaponDamageMultiplier;
                }
                // baseMagnitude leaves without the weapon's damage factor, while specialMagnitude
                // carries it through ConvertBaseAttackMagnitude.
                specialMagnitude = ConvertBaseAttackMagnitude(currentUsageItem, strikeType, baseMagnitude);
                return false;
            }

            /// <summary>
            /// Gives the relative gain from movement as a fraction: 30 against 25 gives 0.2, and
            /// slower than standing gives a negative value.
            /// </summary>
            private static float ComputeSpeedBonus(float baseMagnitude, float baseMagnitudeWithoutSpeedBonus)
            {
                return baseMagnitude / baseMagnitudeWithoutSpeedBonus - 1f;
            }

            private static float ConvertBaseAttackMagnitude(WeaponComponentData weapon, StrikeType strikeType, float baseMagnitude)
            {
                // Damage factors up to 2 are used as they are. Above 2, the curve becomes ln(f −
                // 1) + 2, which joins smoothly at 2 (ln 1 = 0) and grows slowly: factor 3 gives
                // about 2.69.
                float damageFactor = ((strikeType == StrikeType.Thrust) ? weapon.ThrustDamageFactor : weapon.SwingDamageFactor);
                float effectiveFactor = ((damageFactor <= 2f) ? damageFactor : (MathF.Log(damageFactor - 1f) + 2f));
                return baseMagnitude * effectiveFactor;
            }

            /// <summary>
            /// Returning false skips the game's missile magnitude. Both outputs are set here, and
            /// specialMagnitude equals baseMagnitude.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.ComputeBlowMagnitudeMissile))]
            private static bool ComputeBlowMagnitudeMissilePrefix(
                in AttackInformation attackInformation,
                in AttackCollisionData acd,
                in MissionWeapon weapon,
                float momentumRemaining,
                in Vec2 victimVelocity,
                out float baseMagnitude,
                out float specialMagnitude)
            {
                BasicCharacterObject attackerAgentCharacter = attackInformation.AttackerAgentCharacter;
                BasicCharacterObject attackerCaptainCharacter = attackInformation.AttackerCaptainCharacter;
                float speed;
                // With a victim agent, speed is the missile's speed relative to the victim's
                // movement. Without one, only the missile's own speed counts.
                if (!attackInformation.IsVictimAgentNull)
                {
                    speed = (victimVelocity.ToVec3() - acd.MissileVelocity).Length;
                }
                else
                {
                    speed = acd.MissileVelocity.Length;
                }
                // The strike magnitude model turns the missile's total damage and its speed
                // against its starting speed into the base magnitude.
                baseMagnitude = Game.Current.BasicModels.StrikeMagnitudeModel.CalculateStrikeMagnitudeForMissile(attackerAgentCharacter, attackerCaptainCharacter, acd.MissileTotalDamage, speed, acd.MissileStartingBaseSpeed, weapon.CurrentUsageItem);

                // The speed bonus rises with the square root of speed: 0 gives 1, and 60 gives
                // sqrt(1.9) ≈ 1.38. It is multiplied in together with the remaining momentum.
                float speedBonus = MathF.Sqrt(speed * 0.015f + 1f);
                baseMagnitude *= momentumRemaining * speedBonus;
                if (attackInformation.AttackerAgent != null)
                {
                    float weaponDamageMultiplier = MissionGameModels.Current.AgentStatCalculateModel.GetWeaponDamageMultiplier(attackInformation.AttackerAgent, weapon.CurrentUsageItem);
                    baseMagnitude *= weaponDamageMultiplier;
                }
                specialMagnitude = baseMagnitude;
                return false;
            }

            /// <summary>
            /// Returning false replaces the game's ComputeBlowDamage. The prefix reports both the
            /// damage that gets through and how much armour absorbed.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.ComputeBlowDamage))]
            public static bool ComputeBlowDamagePrefix(
            in AttackInformation attackInformation,
            in AttackCollisionData attackCollisionData,
            WeaponComponentData attackerWeapon,
            DamageTypes damageType,
            float magnitude,
            int speedBonus,
            bool cancelDamage,
            out int inflictedDamage,
            out int absorbedByArmor
           )
            {
                float armorAmount = attackInformation.ArmorAmountFloat;
                WeaponComponentData shieldOnBack = attackInformation.ShieldOnBack;
                AgentFlag victimAgentFlag = attackInformation.VictimAgentFlag;
                float victimAgentAbsorbedDamageRatio = attackInformation.VictimAgentAbsorbedDamageRatio;
                float damageMultiplierOfBone = attackInformation.DamageMultiplierOfBone;
                float combatDifficultyMultiplier = attackInformation.CombatDifficultyMultiplier;
                Vec3 collisionGlobalPosition = attackCollisionData.CollisionGlobalPosition;
                bool attackBlockedWithShield = attackCollisionData.AttackBlockedWithShield;
                bool collidedWithShieldOnBack = attackCollisionData.CollidedWithShieldOnBack;
                bool isFallDamage = attackCollisionData.IsFallDamage;
                BasicCharacterObject attackerAgentCharacter = attackInformation.AttackerAgentCharacter;
                BasicCharacterObject attackerCaptainCharacter = attackInformation.AttackerCaptainCharacter;
                BasicCharacterObject victimAgentCharacter = attackInformation.VictimAgentCharacter;
                BasicCharacterObject victimCaptainCharacter = attackInformation.VictimCaptainCharacter;
                float adjustedArmor = 0f;
                // Fall damage skips the armour model entirely, so adjustedArmor stays 0 unless the
                // shield-on-back bonus applies.
                if (!isFallDamage)
                {
                    adjustedArmor = Game.Current.BasicModels.StrikeMagnitudeModel.CalculateAdjustedArmorForBlow(armorAmount, attackerAgentCharacter, attackerCaptainCharacter, victimAgentCharacter, victimCaptainCharacter, attackerWeapon);
                }
                // A hit on a shield carried on the back adds a flat 10 to armour, on top of
                // whatever the model returned.
                if (collidedWithShieldOnBack && shieldOnBack != null)
                {
                    adjustedArmor += 10f;
                }
                BoneBodyPartType victimHitBodyPart = attackCollisionData.VictimHitBodyPart;
                // The material comes from the spawn equipment of the victim stored by
                // MissionPatch. That field must hold the agent for this hit, and for a mount the
                // horse harness is used.
                ArmorComponent.ArmorMaterialTypes armorMaterialForBodyPart = GetArmorMaterialForBodyPart(victimHitBodyPart, attackInformation.IsVictimAgentMount, MissionPatch.victimOfGetAttackCollisionResults.SpawnEquipment);
                // A null weapon becomes WeaponClass.Undefined, which falls into DamageCalculator's
                // default 0.3/0.3 blunt split.
                WeaponClass weaponClass = ((attackerWeapon != null) ? attackerWeapon.WeaponClass : WeaponClass.Undefined);
                // victimAgentAbsorbedDamageRatio scales both the damage and the bleed amount; the
                // bleed output is discarded here.
                float damage = DamageCalculator.ComputeDamage(victimHitBodyPart, armorMaterialForBodyPart, weaponClass, damageType, magnitude, adjustedArmor, victimAgentAbsorbedDamageRatio, out var bleedDamage);
                float damageMultiplier = 1f;
                // The bone and combat difficulty multipliers apply only to hits that were not
                // blocked by a shield and are not falls.
                if (!attackBlockedWithShield && !isFallDamage)
                {
                    damageMultiplier *= damageMultiplierOfBone;
                    damageMultiplier *= combatDifficultyMultiplier;
                }
                damage *= damageMultiplier;

                // The damage is rounded up and held to 0–2000: 12.1 becomes 13.
                inflictedDamage = MBMath.ClampInt((int)Math.Ceiling(damage), 0, 2000);
                // The same blow is recomputed with zero armour and the same multiplier, so the
                // difference is what armour absorbed. For example, 20 unarmoured against 13
                // armoured gives 7.
                int damageWithoutArmor = MBMath.ClampInt((int)Math.Ceiling(DamageCalculator.ComputeDamage(victimHitBodyPart, armorMaterialForBodyPart, weaponClass, damageType, magnitude, 0f, victimAgentAbsorbedDamageRatio, out bleedDamage) * damageMultiplier), 0, 2000);
                absorbedByArmor = damageWithoutArmor - inflictedDamage;
                return false;
            }

            /// <summary>
            /// Returning false replaces the game's shield damage. inflictedDamage stays 0 unless
            /// every condition below passes.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.ComputeBlowDamageOnShield))]
            public static bool ComputeBlowDamageOnShieldPrefix(
           in AttackInformation attackInformation,
           in AttackCollisionData attackCollisionData,
           WeaponComponentData attackerWeapon,
           float blowMagnitude,
           out int inflictedDamage
          )
            {
                inflictedDamage = 0;
                MissionWeapon victimShield = attackInformation.VictimShield;
                // Only shields flagged CanBlockRanged take damage, and only when the attack
                // information allows damage to the shield.
                if (victimShield.CurrentUsageItem.WeaponFlags.HasAnyFlag(WeaponFlags.CanBlockRanged) && attackInformation.CanGiveDamageToAgentShield)
                {
                    DamageTypes damageType = (DamageTypes)attackCollisionData.DamageType;
                    int shieldArmor = victimShield.GetGetModifiedArmorForCurrentUsage();
                    float absorbedDamageRatio = 1f;
                    WeaponClass weaponClass = ((attackerWeapon != null) ? attackerWeapon.WeaponClass : WeaponClass.Undefined);
                    // The shield is run through the body formula as leather with no body part,
                    // using its modified armour and an absorbed ratio of 1.
                    float damage = DamageCalculator.ComputeDamage(BoneBodyPartType.None, ArmorComponent.ArmorMaterialTypes.Leather, weaponClass, damageType, blowMagnitude, shieldArmor, absorbedDamageRatio, out var bleedDamage);

                    // Missiles are cut down by kind: a javelin keeps 25%, a throwing axe 50%, a
                    // shield-penetrating missile 50%, and any other missile 10%.
                    if (attackCollisionData.IsMissile)
                    {
                        if (attackerWeapon.WeaponClass == WeaponClass.Javelin)  
                        {
                            damage *= 0.25f;
                        }
                        else if (attackerWeapon.WeaponClass == WeaponClass.ThrowingAxe)
                        {
                            damage *= 0.5f;
                        }
                        else if (attackerWeapon.WeaponFlags.HasAnyFlag(WeaponFlags.CanPenetrateShield))
                        {
                            damage *= 0.5f;
                        }
                        else
                        {
                            damage *= 0.1f;
                        }
                    }
                    else
                    {
                        // Pierce and blunt both halve the melee shield damage, other types keep it
                        // whole.
                        if (damageType == DamageTypes.Pierce)
                        {
                            damage *= 0.5f;
                        }
                        else if (damageType == DamageTypes.Blunt)
                        {
                            damage *= 0.5f;
                        }
                    }
                    // Weapons flagged BonusAgainstShield double the shield damage, after the
                    // missile or melee scaling.
                    if (attackerWeapon != null && attackerWeapon.WeaponFlags.HasAnyFlag(WeaponFlags.BonusAgainstShield))
                    {
                        damage *= 2f;
                    }
                    // The stance and side multipliers and the damage model's adjustment only run
                    // for positive damage. Zero or negative damage leaves the result at 0.
                    if (damage > 0f)
                    {
                        // The right-stance multiplier applies whenever the victim is not in left
                        // stance.
                        if (!attackInformation.IsVictimAgentLeftStance)
                        {
                            damage *= ManagedParameters.Instance.GetManagedParameter(ManagedParametersEnum.ShieldRightStanceBlockDamageMultiplier);
                        }
                        if (attackCollisionData.CorrectSideShieldBlock)
                        {
                            damage *= ManagedParameters.Instance.GetManagedParameter(ManagedParametersEnum.ShieldCorrectSideBlockDamageMultiplier);
                        }
                        damage = MissionGameModels.Current.AgentApplyDamageModel.CalculateShieldDamage(in attackInformation, damage);
                        // The cast truncates rather than rounds, so 7.9 becomes 7.
                        inflictedDamage = (int)damage;
                    }
                }
                return false;
            }

            /// <summary>
            /// Returning false makes this the only decision. __result starts as false, so a blow
            /// that would leave the victim below 1 health is never shrugged off.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.DecideAgentShrugOffBlow))]
            public static bool DecideAgentShrugOffBlowPrefix(
            Agent victimAgent,
            AttackCollisionData collisionData,
            in Blow blow,
            ref bool __result
             )
            {

                __result = false;
                if (victimAgent.Health - collisionData.InflictedDamage >= 1f)
                {
                    // Cut and pierce each have their own interrupt threshold. Every other damage
                    // type uses the blunt one.
                    ManagedParametersEnum managedParameterType = ((blow.DamageType == DamageTypes.Cut) ? ManagedParametersEnum.DamageInterruptAttackThresholdCut : ((blow.DamageType == DamageTypes.Pierce) ? ManagedParametersEnum.DamageInterruptAttackThresholdPierce : ManagedParametersEnum.DamageInterruptAttackThresholdBlunt));

                    float multiplier = MissionGameModels.Current.AgentApplyDamageModel.CalculateStaggerThresholdMultiplier(victimAgent);
                    float threshold = ManagedParameters.Instance.GetManagedParameter(managedParameterType) * multiplier;

                    MPPerkObject.MPPerkHandler perkHandler = MPPerkObject.GetPerkHandler(victimAgent);

                    // A positive threshold from the victim's perk handler replaces the managed one
                    // outright, along with the model multiplier.
                    float? perkThreshold = ((perkHandler != null) ? new float?(perkHandler.GetDamageInterruptionThreshold()) : null);
                    if (perkThreshold.HasValue && perkThreshold.Value > 0f)
                    {
                        threshold = perkThreshold.Value;
                    }

                    // The chosen threshold is doubled before it is compared with the blow.
                    threshold *= 2;

                    // The magnitude is normalised first: missiles count a third, and horse charges
                    // count four times.
                    float magnitude = RegularMagnitude(in collisionData);

                    // Below a threshold of 20, the outcome is a roll. The blow is shrugged off if
                    // the magnitude is at most a random value between the threshold and 20. With
                    // threshold 10, magnitude 15 succeeds about half the time, 9 always, and 21
                    // never.
                    if (threshold < 20)
                        __result = LinearGuess(magnitude, threshold, 20, true);
                    else
                        __result = magnitude <= threshold;
                }
                // Horse charges are never shrugged off, whatever the roll above said.
                if (collisionData.IsHorseCharge)
                {
                    __result = false;
                }
                return false;
            }

            /// <summary>
            /// Postfix: a knockback the game already decided stays. Otherwise the chance rises from
            /// none at magnitude 18 to certain at 30, so 24 gives about half.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.DecideAgentKnockedBackByBlow))]
            public static void DecideAgentKnockedBackByBlowPostfix(
            Agent attackerAgent,
            Agent victimAgent,
            in AttackCollisionData collisionData,
            WeaponComponentData attackerWeapon,
            in Blow blow,
            ref bool __result)
            {
                __result = (__result || LinearGuess(RegularMagnitude(in collisionData), 18, 30, false)); 
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.DecideAgentKnockedDownByBlow))]
            public static void DecideAgentKnockedDownByBlowPostfix(
            Agent attackerAgent,
            Agent victimAgent,
            in AttackCollisionData collisionData,
            WeaponComponentData attackerWeapon,
            in Blow blow,
            ref bool __result)
            {
                // Athletics reduces chance of being knocked down
                int athletics = 0;
                // Without a character, athletics stays 0 and the bounds stay 30–40. Athletics 100
                // raises them to 35–50, making a knockdown rarer.
                if (victimAgent.Character != null)
                    athletics = victimAgent.Character.GetSkillValue(DefaultSkills.Athletics);

                __result = (__result || LinearGuess(RegularMagnitude(in collisionData), 30 + athletics * 0.05f, 40 + athletics * 0.1f, false)); 

            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(MissionCombatMechanicsHelper.DecideAgentDismountedByBlow))]
            public static void DecideAgentDismountedByBlowPostfix(
            Agent attackerAgent,
            Agent victimAgent,
            in AttackCollisionData collisionData,
            WeaponComponentData attackerWeapon,
            in Blow blow,
            ref bool __result)
            {
                // if this is true, then you get dismounted

                // Riding reduces chance of being dismounted
                int riding = 0;
                // Riding skill widens the range the same way: riding 100 moves the dismount bounds
                // from 30–40 to 35–50. A dismount the game already decided still stands.
                if (victimAgent.Character != null)
                    riding = victimAgent.Character.GetSkillValue(DefaultSkills.Riding);

                __result = (__result || LinearGuess(RegularMagnitude(in collisionData), 30 + riding * 0.05f, 40 + riding * 0.1f, false)); 
            }

            /// <summary>
            /// Shared by the shrug-off, knockback, knockdown and dismount decisions. Base magnitude
            /// 30 counts as about 10 for a missile and 120 for a horse charge.
            /// </summary>
            private static float RegularMagnitude(in AttackCollisionData collisionData)
            {
                float magnitude = collisionData.BaseMagnitude;
                if (collisionData.IsMissile) magnitude *= 0.333f; // divide by 3
                if (collisionData.IsHorseCharge) magnitude *= 4;

                return magnitude;
            }

            /// <summary>
            /// One generator serves every random decision in this class.
            /// </summary>
            private static System.Random rand = new System.Random();
            /// <summary>
            /// NextFloat's 0-to-1 value is scaled into lo..hi. x at or above that value is true, or
            /// x at or below it when revert is set. So for x inside the range, the chance varies
            /// linearly between the bounds.
            /// </summary>
            private static bool LinearGuess(float x, float lo, float hi, bool revert = false)
            {
                float y = rand.NextFloat() * (hi - lo) + lo;
                if (!revert)
                    return x >= y;
                else
                    return x <= y;
            }

            /// <summary>
            /// Picks the armour material that DamageCalculator uses for a hit body part. The
            /// equipment argument must not be null for any armoured part.
            /// </summary>
            private static ArmorComponent.ArmorMaterialTypes GetArmorMaterialForBodyPart(BoneBodyPartType bodyPart, bool isMount, Equipment equipment)
            {
                if (bodyPart == BoneBodyPartType.None)
                {
                    return ArmorComponent.ArmorMaterialTypes.None;
                }
                EquipmentIndex equipmentIndex = EquipmentIndex.None;
                // For a mount, every body part reads from the horse harness slot.
                if (isMount)
                {
                    equipmentIndex = EquipmentIndex.HorseHarness;
                }
                else
                {
                    // Head and neck use the head slot, chest and abdomen the body slot, shoulders
                    // the cape slot, arms the gloves and legs the leg slot. Any other part stays
                    // None.
                    switch (bodyPart)
                    {
                        case BoneBodyPartType.Head:
                        case BoneBodyPartType.Neck:
                            equipmentIndex = EquipmentIndex.Head;
                            break;
                        case BoneBodyPartType.Chest:
                        case BoneBodyPartType.Abdomen:
                            equipmentIndex = EquipmentIndex.Body;
                            break;
                        case BoneBodyPartType.ShoulderLeft:
                        case BoneBodyPartType.ShoulderRight:
                            equipmentIndex = EquipmentIndex.Cape;
                            break;
                        case BoneBodyPartType.ArmLeft:
                        case BoneBodyPartType.ArmRight:
                            equipmentIndex = EquipmentIndex.Gloves;
                            break;
                        case BoneBodyPartType.Legs:
                            equipmentIndex = EquipmentIndex.Leg;
                            break;
                    }
                }
                ArmorComponent.ArmorMaterialTypes armorMaterialTypes = ArmorComponent.ArmorMaterialTypes.None;
                if (equipmentIndex != EquipmentIndex.None)
                {
                    // A shoulder is covered by body armour or cape. If both are worn, whichever
                    // material has the larger enum value wins, and if neither is worn, the
                    // material stays None.
                    if (equipmentIndex == EquipmentIndex.Cape)
                    {
                        EquipmentElement bodyElement = equipment[EquipmentIndex.Body];
                        EquipmentElement capeElement = equipment[equipmentIndex];
                        if (bodyElement.Item == null)
                        {
                            if (capeElement.Item != null)
                            {
                                armorMaterialTypes = capeElement.Item.ArmorComponent.MaterialType;
                            }
                        }
                        else if (capeElement.Item == null)
                        {
                            armorMaterialTypes = bodyElement.Item.ArmorComponent.MaterialType;
                        }
                        else
                        {
                            int bodyMaterial = (int)bodyElement.Item.ArmorComponent.MaterialType;
                            int capeMaterial = (int)capeElement.Item.ArmorComponent.MaterialType;
                            armorMaterialTypes = (ArmorComponent.ArmorMaterialTypes)((bodyMaterial > capeMaterial) ? bodyMaterial : capeMaterial);
                        }
                    }
                    else
                    {
                        EquipmentElement equipmentElement = equipment[equipmentIndex];
                        // An empty slot leaves the material as None, and DamageCalculator then
                        // applies no material exponent.
                        if (equipmentElement.Item != null)
                        {
                            armorMaterialTypes = equipmentElement.Item.ArmorComponent.MaterialType;
                        }
                    }
                }
                return armorMaterialTypes;
            }

            /// <summary>
            /// Turns magnitude, armour and material into damage and bleed. ComputeDamage derives a
            /// pass ratio below 1, and BluntMixedDamage splits the blow into blunt and sharp
            /// shares.
            /// </summary>
            private static class DamageCalculator
            {
                /// <summary>
                /// Material values are exponents on passRatio. Cut and pierce share the Sharp
                /// value, so leather at 1 leaves the ratio unchanged.
                /// </summary>
                public const float MaterialClothAgainstBlunt = 0.6f;

                public const float MaterialClothAgainstSharp = 0.8f;

                public const float MaterialLeatherAgainstBlunt = 1f;

                public const float MaterialLeatherAgainstSharp = 1f;

                public const float MaterialChainmailAgainstBlunt = 0.6f;

                public const float MaterialChainmailAgainstSharp = 1.4f;

                public const float MaterialPlateAgainstBlunt = 1.4f;

                public const float MaterialPlateAgainstSharp = 1.4f;

                /// <summary>
                /// Armour enters the quadratic scaled by 0.12, and magnitude enters it scaled by
                /// 0.1.
                /// </summary>
                public const float ArmorAbsorbMainFactor = 0.12f;

                public const float ArmorPenetrateFactor = 0.1f;

                public const float ArmorThresholdFactorCut = 0.6f;

                public const float ArmorThresholdFactorPierce = 0.4f;

                public const float ArmorThresholdFactorBlunt = 0f;

                /// <summary>
                /// These multipliers apply after the flat armour subtraction: the cut share is
                /// doubled, pierce is left alone, and the blunt share is cut to 80%.
                /// </summary>
                public const float PostDamageMultiplierCut = 2f;

                public const float PostDamageMultiplierPierce = 1f;

                public const float PostDamageMultiplierBlunt = 0.8f;
                /// <summary>
                /// Both the damage and the bleed are finally scaled by absorbedDamageRatio, so a
                /// ratio of 0.5 halves them.
                /// </summary>
                public static float ComputeDamage(BoneBodyPartType bodyPart, ArmorComponent.ArmorMaterialTypes material, WeaponClass weaponType, DamageTypes damageType, float magnitude, float armorEffectiveness, float absorbedDamageRatio, out float bleedDamage)
                {
                    float bluntExponent;
                    float pierceExponent;
                    float cutExponent;
                    switch (material)
                    {
                        case ArmorComponent.ArmorMaterialTypes.Cloth:
                            bluntExponent = MaterialClothAgainstBlunt;
                            pierceExponent = MaterialClothAgainstSharp;
                            cutExponent = pierceExponent;
                            break;
                        case ArmorComponent.ArmorMaterialTypes.Leather:
                            bluntExponent = MaterialLeatherAgainstBlunt;
                            pierceExponent = MaterialLeatherAgainstSharp;
                            cutExponent = pierceExponent;
                            break;
                        case ArmorComponent.ArmorMaterialTypes.Chainmail:
                            bluntExponent = MaterialChainmailAgainstBlunt;
                            pierceExponent = MaterialChainmailAgainstSharp;
                            cutExponent = pierceExponent;
                            break;
                        case ArmorComponent.ArmorMaterialTypes.Plate:
                            bluntExponent = MaterialPlateAgainstBlunt;
                            pierceExponent = MaterialPlateAgainstSharp;
                            cutExponent = pierceExponent;
                            break;
                        // Unknown material, including None for unarmoured or unmapped parts, gives
                        // exponents of 0, so passRatio^0 = 1 and the full magnitude passes before
                        // the flat armour subtraction.
                        default:
                            cutExponent = 0f;
                            pierceExponent = 0f;
                            bluntExponent = 0f;
                            break;
                    }
                    float armorAbsorb = ArmorAbsorbMainFactor * armorEffectiveness;
                    float penetration = ArmorPenetrateFactor * magnitude;
                    // inversePenetration = 10/magnitude; a magnitude of zero makes this infinite
                    // and the result NaN, and (int)Math.Ceiling of NaN gives an undefined value
                    // before the clamp.
                    float inversePenetration = 1f / penetration;
                    // passRatio is the positive root of the quadratic
                    // x^2 + 2*halfCoefficient*x - inversePenetration = 0. Example: magnitude 20,
                    // armour 25 gives penetration = 2, inversePenetration = 0.5, halfCoefficient =
                    // (3 + 1 - 2) * 0.25 = 0.5, passRatio = sqrt(0.75) - 0.5 ≈ 0.366. It falls as
                    // armour rises and feeds the material exponents in BluntMixedDamage.
                    float halfCoefficient = (armorAbsorb + 1f - penetration) * (0.5f * inversePenetration);
                    float passRatio = (float)Math.Sqrt(inversePenetration + halfCoefficient * halfCoefficient) - halfCoefficient;
                    float result;
                    // The weapon class sets how much of a cut or pierce counts as blunt. Axes and
                    // maces use 0.5 for both; blades, picks, polearms and javelins use 0.3 for cut
                    // and 0.5 for pierce; everything else uses 0.3 for both.
                    switch (weaponType)
                    {
                        case WeaponClass.OneHandedAxe:
                        case WeaponClass.TwoHandedAxe:
                        case WeaponClass.Mace:
                        case WeaponClass.TwoHandedMace:
                            result = BluntMixedDamage(0.5f, 0.5f, magnitude, passRatio, bodyPart, damageType, armorEffectiveness, cutExponent, pierceExponent, bluntExponent, out bleedDamage);
                            break;
                        case WeaponClass.Dagger:
                        case WeaponClass.OneHandedSword:
                        case WeaponClass.TwoHandedSword:
                        case WeaponClass.Pick:
                        case WeaponClass.OneHandedPolearm:
                        case WeaponClass.TwoHandedPolearm:
                        case WeaponClass.LowGripPolearm:
                        case WeaponClass.Javelin:
                            result = BluntMixedDamage(0.3f, 0.5f, magnitude, passRatio, bodyPart, damageType, armorEffectiveness, cutExponent, pierceExponent, bluntExponent, out bleedDamage);
                            break;
                        default:
                            result = BluntMixedDamage(0.3f, 0.3f, magnitude, passRatio, bodyPart, damageType, armorEffectiveness, cutExponent, pierceExponent, bluntExponent, out bleedDamage);
                            break;
                    }
                    bleedDamage *= absorbedDamageRatio;
                    return result * absorbedDamageRatio;
                }

                /// <summary>
                /// be, ce and pe are the blunt, cut and pierce exponents on passRatio, which is
                /// less than 1, so larger exponents mean that material resists that damage type
                /// more. Only the sharp part loses flat armour: 0.6 per point for cut, 0.4 for
                /// pierce, none for blunt.
                /// </summary>
                private static float BluntMixedDamage(float bfc, float bfp, float magnitude, float passRatio, BoneBodyPartType bodyPart, DamageTypes damageType, float armorEffectiveness, float ce, float pe, float be, out float bleedDamage)
                {
                    // The blunt share loses no flat armour because its threshold factor is 0. In
                    // the leather example it is 0.366 × 20 × 0.8 ≈ 5.86.
                    float bluntDamage = Math.Max(0f, (float)Math.Pow(passRatio, be) * magnitude - armorEffectiveness * ArmorThresholdFactorBlunt) * PostDamageMultiplierBlunt;
                    bleedDamage = 0f;
                    float result;
                    switch (damageType)
                    {
                        case DamageTypes.Cut:
                            {
                                // Example: bfc 0.5, magnitude 20, passRatio 0.366, leather (ce 1),
                                // armour 25 gives 0.5 * max(0, 7.32 - 15) = 0, so only the blunt
                                // share hurts.
                                float sharpDamage = (1f - bfc) * Math.Max(0f, (float)Math.Pow(passRatio, ce) * magnitude - armorEffectiveness * ArmorThresholdFactorCut);
                                // Continuing the example, an axe's cut gives 5.86 × 0.5 + 0 ≈
                                // 2.93.
                                result = bluntDamage * bfc + sharpDamage * PostDamageMultiplierCut;
                                // Bleed is the sharp share before the post multiplier. A pure
                                // blunt or unknown damage type leaves it at 0.
                                bleedDamage = sharpDamage;
                                break;
                            }
                        case DamageTypes.Pierce:
                            {
                                float sharpDamage = (1f - bfp) * Math.Max(0f, (float)Math.Pow(passRatio, pe) * magnitude - armorEffectiveness * ArmorThresholdFactorPierce);
                                result = bluntDamage * bfp + sharpDamage * PostDamageMultiplierPierce;
                                bleedDamage = sharpDamage;
                                break;
                            }
                        case DamageTypes.Blunt:
                            result = bluntDamage;
                            break;
                        // Damage types other than cut, pierce and blunt do no damage.
                        default:
                            result = 0f;
                            break;
                    }
                    return result;
                }
            }

        }

        /// <summary>
        /// Patches on Mission. Its prefix is not attached by attribute; Init attaches it, because
        /// the target is a non-public instance method.
        /// </summary>
        [HarmonyPatch(typeof(Mission))]
        public static class MissionPatch
        {
            private static Agent attackerOfGetAttackCollisionResults;
            /// <summary>
            /// The victim of the most recent GetAttackCollisionResults call.
            /// ComputeBlowDamagePrefix reads it, and it stays set after the call.
            /// </summary>
            public static Agent victimOfGetAttackCollisionResults;

            /// <summary>
            /// Must be called with a Harmony instance before any hits for the victim field to be
            /// filled. Calling it twice would attach the prefix twice.
            /// </summary>
            public static void Init(Harmony harmony)
            {
                var prefix = new HarmonyMethod(typeof(MissionPatch).GetMethod(nameof(GetAttackCollisionResultsPrefix),
                                                        BindingFlags.NonPublic | BindingFlags.Static));
                harmony.Patch(
                    original: typeof(Mission).GetMethod("GetAttackCollisionResults", BindingFlags.NonPublic | BindingFlags.Instance),
                     prefix: prefix
                );
            }

            /// <summary>
            /// A void prefix, so the game's method always runs after it and assigns its own out
            /// values. The assignments here only satisfy C#.
            /// </summary>
            private static void GetAttackCollisionResultsPrefix(Agent attackerAgent,
            Agent victimAgent,
            GameEntity hitObject,
            float momentumRemaining,
            ref AttackCollisionData attackCollisionData,
            in MissionWeapon attackerWeapon,
            bool crushedThrough,
            bool cancelDamage,
            bool crushedThroughWithoutAgentCollision,
            out WeaponComponentData shieldOnBack,
            out CombatLogData combatLog
            )
            {
                shieldOnBack = null;
                combatLog = default(CombatLogData);
                attackerOfGetAttackCollisionResults = attackerAgent;
                victimOfGetAttackCollisionResults = victimAgent;
            }

        }

        /// <summary>
        /// Patches on CombatStatCalculator. Both prefixes return false, so these formulas replace
        /// the game's swing and thrust magnitudes.
        /// </summary>
        [HarmonyPatch(typeof(CombatStatCalculator))]
        private static class CombatStatCalculatorPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch(nameof(CombatStatCalculator.CalculateStrikeMagnitudeForSwing))]
            public static bool CalculateStrikeMagnitudeForSwingPrefix(float swingSpeed, float impactPointAsPercent, float weaponWeight, float weaponLength, float weaponInertia, float weaponCoM, float extraLinearSpeed, ref float __result)
            {
                // rotation
                float momentum = weaponInertia + weaponWeight * (weaponCoM * weaponCoM * 0.2f);
                // NOTE: reduce fast swings of long weapon... whatever
                float shape = 0.5f + 1f / (2f + momentum * 0.5f);
                // shape is 1 when momentum is 0 and falls toward 0.5 as it grows. Momentum 2 gives
                // 0.5 + 1/3 ≈ 0.83, so heavy or far-balanced weapons swing slower.
                swingSpeed *= shape;
                // The hit point's distance from the centre of mass along the weapon. For example,
                // length 1, impact 0.8 and CoM 0.5 give 0.3.
                float localDistance = weaponLength * impactPointAsPercent - weaponCoM;
                // The linear speed of the centre of mass uses 0.5 + CoM as its radius, and adds
                // any extra linear speed from movement.
                float linearSpeed = swingSpeed * (0.5f + weaponCoM) + extraLinearSpeed;
                float linearEnergy = 0.5f * weaponWeight * linearSpeed * linearSpeed;
                float rotationalEnergy = 0.5f * weaponInertia * swingSpeed * swingSpeed;
                float energyBefore = linearEnergy + rotationalEnergy;
                // Impulse exchanged with an immovable target at the hit point; the damage is the
                // kinetic energy lost, energyBefore - energyAfter. A weaponInertia of zero makes
                // this and swingSpeedAfter divide by zero.
                float impulse = (linearSpeed + swingSpeed * localDistance) / (1f / weaponWeight + localDistance * localDistance / weaponInertia);
                float linearSpeedAfter = linearSpeed - impulse / weaponWeight;
                float swingSpeedAfter = swingSpeed - impulse * localDistance / weaponInertia;
                float linearEnergyAfter = 0.5f * weaponWeight * linearSpeedAfter * linearSpeedAfter;
                float rotationalEnergyAfter = 0.5f * weaponInertia * swingSpeedAfter * swingSpeedAfter;
                float energyAfter = linearEnergyAfter + rotationalEnergyAfter;
                // The extra 0.5 keeps the magnitude at least 0.0335 even when no energy is
                // exchanged.
                float energyLost = energyBefore - energyAfter + 0.5f;
                __result = 0.067f * energyLost;
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch(nameof(CombatStatCalculator.CalculateStrikeMagnitudeForThrust))]
            private static bool CalculateStrikeMagnitudeForThrustPrefix(float thrustWeaponSpeed, float weaponWeight, float extraLinearSpeed, bool isThrown, ref float __result)
            {
                // Weapon speed and extra linear speed are added before anything else. A total of
                // zero or less gives a magnitude of 0.
                float speed = thrustWeaponSpeed + extraLinearSpeed;
                if (speed > 0f)
                {
                    if (!isThrown)  // lance or thrusting sword
                    {
                        // Held thrusts add a fixed 2.5 to the weight and 30/(speed + 6) to the
                        // speed. Weight 1.5 at speed 4 gives 4 and 7, so energy 98 and magnitude
                        // 12.25.
                        weaponWeight += 2.5f;
                        float effectiveSpeed = speed + 30f / (speed + 6f);
                        float energy = 0.5f * weaponWeight * effectiveSpeed * effectiveSpeed;
                        __result = 0.125f * energy;
                        return false;
                    }
                    else // thrown stuff
                    {
                        // Thrown weapons use plain kinetic energy: weight 1 at speed 20 gives 200,
                        // so magnitude 25.
                        float energy = 0.5f * weaponWeight * speed * speed;
                        __result = 0.125f * energy;
                        return false;
                    }
                }
                else
                {
                    __result = 0f;
                    return false;
                }
            }
					
        }
    }
}
