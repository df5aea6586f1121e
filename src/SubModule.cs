/*
 * Loads the module's metadata and applies every Harmony patch declared in this assembly when the
 * submodule loads, then shows the module's version before the first menu appears. Each nested
 * patch class uses a prefix that returns false, so the game's own method is skipped and the
 * prefix's result is used instead. In custom battles, the prefixes install a fixed set of game
 * models and recompute agent stats through the current stat model, with the shield missile
 * body-size adder forced to zero. In the campaign, troop power and melee weapon tiers come from
 * the formulas below, and the default troop power is routed through the patched GetPower.
 */
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ModuleManager;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.CustomBattle;
using TaleWorlds.CampaignSystem;
using System.Reflection;
using TaleWorlds.Localization;
using System.Runtime.CompilerServices;
using System;
using SandBox.GameComponents;

namespace DrasticBattle
{
    internal class Main : MBSubModuleBase
    {
        public static readonly Color Golden = Color.FromUint(0xE6B812);
        public static readonly Color Blue = Color.FromUint(0x40A0FF);
        public static readonly Color Cyan = Color.FromUint(0x77FFCC);
        public static readonly Color Sky = Color.FromUint(0x66CCFF);

        /// <summary>
        /// ModuleName is a const, so its value is already fixed when this static initializer runs,
        /// even though it is declared further down.
        /// </summary>
        public static string FullPath { get; } = BasePath.Name + "Modules/" + ModuleName;
        /// <summary>
        /// Filled in OnSubModuleLoad; OnBeforeInitialModuleScreenSetAsRoot reads its Version, so it
        /// relies on the load step having run first.
        /// </summary>
        public static ModuleInfo moduleInfo = null;
        public const string ModuleName = "DrasticBattle";

        /// <summary>
        /// Kept so the same instance that applied the attribute patches can be handed to
        /// MissionPatch.Init.
        /// </summary>
        private static Harmony harmony = null;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            moduleInfo = new ModuleInfo();
            moduleInfo.LoadWithFullPath(FullPath);

            harmony = new Harmony(ModuleName);
            // PatchAll scans this assembly for [HarmonyPatch] classes, which includes every nested
            // patch class in this file.
            harmony.PatchAll();

            // Runs only after PatchAll, and receives the same Harmony instance.
            CombatCalculatorHarmony.MissionPatch.Init(harmony);
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();

            // The version comes from the module info loaded in OnSubModuleLoad and is shown in the
            // Cyan colour defined above.
            InformationManager.DisplayMessage(new InformationMessage($"DrasticBattle {moduleInfo.Version.ToString()}", Cyan));
        }
    }

    internal class DrivenPropertiesHarmony
    {
        [HarmonyPatch(typeof(CustomGame))]
        private static class CustomGamePatch
        {
            /// <summary>
            /// Because the prefix returns false, the original method never adds its models, so a
            /// custom game gets exactly these sixteen models, several of them the sandbox versions.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch("InitializeGameModels")]
            private static bool InitializeGameModelsPrefix(IGameStarter basicGameStarter)
            {
                basicGameStarter.AddModel(new SandboxAgentStatCalculateModel());
                basicGameStarter.AddModel(new SandboxAgentApplyDamageModel());
                basicGameStarter.AddModel(new DefaultMissionDifficultyModel());
                basicGameStarter.AddModel(new CustomBattleApplyWeatherEffectsModel());
                basicGameStarter.AddModel(new CustomBattleAutoBlockModel());
                basicGameStarter.AddModel(new DefaultAgentDecideKilledOrUnconsciousModel());
                basicGameStarter.AddModel(new CustomBattleBannerBearersModel());
                basicGameStarter.AddModel(new DefaultFormationArrangementModel());
                basicGameStarter.AddModel(new CustomBattleMoraleModel());
                basicGameStarter.AddModel(new SandboxBattleInitializationModel());
                basicGameStarter.AddModel(new SandboxBattleSpawnModel());
                basicGameStarter.AddModel(new DefaultDamageParticleModel());
                basicGameStarter.AddModel(new DefaultItemPickupModel());
                basicGameStarter.AddModel(new DefaultRidingModel());
                basicGameStarter.AddModel(new DefaultStrikeMagnitudeModel());
                basicGameStarter.AddModel(new DefaultItemValueModel());
                return false;
            }
        }

        [HarmonyPatch(typeof(AgentDrivenProperties))]
        private static class AgentDrivenPropertiesPatch
        {
            /// <summary>
            /// Resolved once for the private stat array, so each prefix call only needs GetValue.
            /// </summary>
            private static FieldInfo fieldStatValues = typeof(AgentDrivenProperties).GetField("_statValues", BindingFlags.NonPublic | BindingFlags.Instance);

            [HarmonyPrefix, HarmonyPatch("UpdateDrivenProperties")]
            private static bool UpdateDrivenPropertiesPrefix(Agent agent, ref float[] __result, AgentDrivenProperties __instance)
            {
                MissionGameModels.Current.AgentStatCalculateModel.UpdateAgentStats(agent, __instance);
                __instance.AttributeShieldMissileCollisionBodySizeAdder = 0;
                __result = (float[])fieldStatValues.GetValue(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Formation))]
        private static class FormationPatch
        {
            [HarmonyPrefix, HarmonyPatch("OnCaptainChanged")]
            private static bool OnCaptainChangedPrefix(Formation __instance)
            {
                __instance.ApplyActionOnEachUnit(delegate (Agent agent) {
                    agent.UpdateAgentProperties();
                    MissionGameModels.Current.AgentStatCalculateModel.UpdateAgentStats(agent, agent.AgentDrivenProperties);
                    agent.AgentDrivenProperties.AttributeShieldMissileCollisionBodySizeAdder = 0;
                }, null);
                return false;
            }
        }

        [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.GameComponents.DefaultMilitaryPowerModel))]
        private static class DefaultMilitaryPowerModelPatch
        {
            [HarmonyPrefix, HarmonyPatch("GetDefaultTroopPower")]
            private static bool GetDefaultTroopPowerPrefix(CharacterObject troop, ref float __result)
            {
                __result = troop.GetPower();
                return false;
            }
        }

        [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CharacterObject))]
        private static class CharacterObjectPatch
        {
            [HarmonyPrefix, HarmonyPatch("GetPower")]
            private static bool GetPowerPrefix(CharacterObject __instance, ref float __result)
            {
                float attackPoints;
                float defencePoints;
                // The result is unused; the call exists to fill the attack and defence points.
                // Calling the prefix method directly bypasses the patched original.
                GetSimulationAttackPowerPrefix(__instance, out attackPoints, out defencePoints, null);
                attackPoints *= 0.2f;
                defencePoints *= 0.005f;
                __result = (attackPoints + defencePoints) * 0.015f;
                return false;
            }

            [HarmonyPrefix, HarmonyPatch("GetSimulationAttackPower")]
            private static bool GetSimulationAttackPowerPrefix(CharacterObject __instance, out float attackPoints, out float defencePoints, Equipment equipment = null)
            {
                if (equipment == null)
                {
                    equipment = __instance.Equipment;
                }
                attackPoints = 0f;
                defencePoints = 0f;
                float bestWeaponPoints = 0f;
                float mountPoints = 0f;
                // Sums the armor of the arms, head, body and legs.
                float armorPoints = equipment.GetArmArmorSum() + equipment.GetHeadArmorSum() + equipment.GetHumanBodyArmorSum() + equipment.GetLegArmorSum();
                // Squaring the armor sum and dividing by total armor weight rewards more armor per
                // unit of weight. Example: sum 100 at weight 20 gives 500. With no armor the
                // term is 0, as the division would be 0/0.
                armorPoints = (armorPoints > 0f) ? (armorPoints * armorPoints / equipment.GetTotalWeightOfArmor(true)) : 0f;
                // The fixed 4000 gives every troop a defence floor, even one with no armor at all.
                defencePoints += armorPoints * 10f + 4000f;
                for (EquipmentIndex equipmentIndex = EquipmentIndex.WeaponItemBeginSlot; equipmentIndex < EquipmentIndex.NumAllWeaponSlots; equipmentIndex++)
                {
                    EquipmentElement equipmentElement = equipment[equipmentIndex];
                    if (!equipmentElement.IsEmpty)
                    {
                        // The skill factor runs from 0.3 at skill 0 to 1.0 at skill 300; for
                        // example, skill 150 gives 0.3 + 0.5 * 0.7 = 0.65. Items with no relevant
                        // skill use 1.
                        float skillFactor = (equipmentElement.Item.RelevantSkill == null) ? 1f : (0.3f + __instance.GetSkillValue(equipmentElement.Item.RelevantSkill) / 300f * 0.7f);
                        float weaponPoints = skillFactor * equipmentElement.Item.Effectiveness;
                        if (equipmentElement.Item.PrimaryWeapon.IsRangedWeapon)
                        {
                            // A ranged weapon adds only the first ammo item found in another
                            // weapon slot, scaled by the weapon's own skill factor.
                            for (EquipmentIndex ammoIndex = EquipmentIndex.WeaponItemBeginSlot; ammoIndex < EquipmentIndex.NumAllWeaponSlots; ammoIndex++)
                            {
                                EquipmentElement ammoElement = equipment[ammoIndex];
                                if (equipmentIndex != ammoIndex && !ammoElement.IsEmpty && ammoElement.Item.PrimaryWeapon.IsAmmo)
                                {
                                    weaponPoints += skillFactor * ammoElement.Item.Effectiveness;
                                    break;
                                }
                            }
                        }
                        // Every shield adds to defence, ten times its points. Any other item, ammo
                        // included, competes only for the single best attack value.
                        if (equipmentElement.Item.PrimaryWeapon.IsShield)
                        {
                            defencePoints += weaponPoints * 10f;
                        }
                        else
                        {
                            bestWeaponPoints = MathF.Max(bestWeaponPoints, weaponPoints);
                        }
                    }
                }
                attackPoints += bestWeaponPoints;
                // Covers the horse slot and the harness slot, both ends included.
                for (EquipmentIndex mountIndex = EquipmentIndex.Horse; mountIndex <= EquipmentIndex.HorseHarness; mountIndex++)
                {
                    EquipmentElement mountElement = equipment[mountIndex];
                    if (!mountElement.IsEmpty)
                    {
                        mountPoints += mountElement.Item.Effectiveness;
                    }
                }
                // The horse skill factor also scales the harness value, because mountPoints holds
                // horse and harness together.
                float horseSkillFactor = (equipment.Horse.Item != null && equipment.Horse.Item.RelevantSkill != null) ? (0.3f + __instance.GetSkillValue(equipment.Horse.Item.RelevantSkill) / 300f * 0.7f) : 1f;
                mountPoints *= horseSkillFactor;
                // Mount value counts toward both sides, 2.5 times on attack and 5 times on
                // defence. Returning false skips the original, so these out values are the ones
                // callers receive.
                attackPoints += mountPoints * 2.5f;
                defencePoints += mountPoints * 5f;
                return false;
            }
        }
    }

    internal class ItemValueModelHarmony
    {
        [HarmonyPatch(typeof(DefaultItemValueModel))]
        private static class DefaultItemValueModelPatch
        {
            /// <summary>
            /// The private GetFactor is called through reflection with a damage type, and its boxed
            /// result is cast straight to float.
            /// </summary>
            private static MethodInfo MethodGetFactor = typeof(DefaultItemValueModel).GetMethod("GetFactor", BindingFlags.Instance | BindingFlags.NonPublic);

            [HarmonyPrefix, HarmonyPatch("CalculateTierMeleeWeapon")]
            private static bool CalculateTierMeleeWeaponPrefix(WeaponComponent weaponComponent, DefaultItemValueModel __instance, ref float __result)
            {
                // Both start at float.MinValue so the first usage always becomes the best. With no
                // usages, bestTier keeps that value until the clamp turns it into -1.5.
                float bestTier = float.MinValue;
                float secondTier = float.MinValue;

                for (int i = 0; i < weaponComponent.Weapons.Count; i++)
                {
                    WeaponComponentData weaponComponentData = weaponComponent.Weapons[i];
                    // Speed enters as (speed / 100)^1.5, so speed 100 leaves the damage unchanged.
                    // Example: thrust damage 30 with factor 1 at speed 100 gives 30 * 0.7 = 21.
                    // The swing value gets a 1.1 bonus in the next step before the larger of the
                    // two is taken.
                    float thrustValue = weaponComponentData.ThrustDamage * 0.7f * (float)MethodGetFactor.Invoke(__instance, new object[] { weaponComponentData.ThrustDamageType }) * MathF.Pow(weaponComponentData.ThrustSpeed * 0.01f, 1.5f);
                    float swingValue = weaponComponentData.SwingDamage * (float)MethodGetFactor.Invoke(__instance, new object[] { weaponComponentData.SwingDamageType }) * MathF.Pow(weaponComponentData.SwingSpeed * 0.01f, 1.5f);
                    float attackValue = MathF.Max(thrustValue, swingValue * 1.1f);
                    // Usages that cannot be held two-handed lose a fifth, throwing knives and axes
                    // gain a fifth, and javelins lose a fifth.
                    if (weaponComponentData.WeaponFlags.HasAnyFlag(WeaponFlags.NotUsableWithTwoHand))
                    {
                        attackValue *= 0.8f;
                    }
                    if (weaponComponentData.WeaponClass == WeaponClass.ThrowingKnife || weaponComponentData.WeaponClass == WeaponClass.ThrowingAxe)
                    {
                        attackValue *= 1.2f;
                    }
                    if (weaponComponentData.WeaponClass == WeaponClass.Javelin)
                    {
                        attackValue *= 0.8f;
                    }

                    float lengthFactor = weaponComponentData.WeaponLength * 0.01f;
                    // Length adds one percent per unit. Example: attack value 50 at length 100
                    // gives 0.06 * 50 * 2 - 3.5 = 2.5.
                    float usageTier = 0.06f * (attackValue * (1f + lengthFactor)) - 3.5f;
                    // Keeps the two highest tier values seen across the weapon's usages, bestTier
                    // being the best and secondTier the second. A tie with the best pushes the old
                    // best down to second place.
                    if (usageTier > secondTier)
                    {
                        if (usageTier >= bestTier)
                        {
                            secondTier = bestTier;
                            bestTier = usageTier;
                        }
                        else
                        {
                            secondTier = usageTier;
                        }
                    }

                }

                // The clamp also turns the float.MinValue left over when there are no usages into
                // -1.5.
                bestTier = MathF.Clamp(bestTier, -1.5f, 7.5f);
                // secondTier stays at float.MinValue when only one usage exists, so it is clamped
                // only once it has been set; the single-usage branch below never reads it.
                if (secondTier != float.MinValue)
                {
                    secondTier = MathF.Clamp(secondTier, -1.5f, 7.5f);
                }

                // After the clamp, bestTier + 2.5 is at least 1, so the division cannot be by
                // zero. Because secondTier never exceeds bestTier, the multiplier stays between 1
                // and 2^0.2. A negative bestTier therefore becomes more negative under this
                // branch.
                if (weaponComponent.Weapons.Count > 1)
                {
                    // The second-best usage raises the tier by a fifth-root factor. Example:
                    // bestTier 7.5 and secondTier 7.5 give (1 + 9/10)^0.2, about 1.14, so the
                    // result is about 8.5.
                    __result = bestTier * MathF.Pow(1f + (secondTier + 1.5f) / (bestTier + 2.5f), 0.2f);
                    return false;
                }

                // A single usage returns its clamped tier unchanged.
                __result = bestTier;
                return false;
            }
        }
    }
}
