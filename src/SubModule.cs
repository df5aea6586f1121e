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
        public static readonly Color Golden_V2_0 = Color.FromUint(0xE6B812);
        public static readonly Color Blue_V2_1 = Color.FromUint(0x40A0FF);
        public static readonly Color Cyan_V2_2 = Color.FromUint(0x77FFCC);
        public static readonly Color Sky_V2_3 = Color.FromUint(0x66CCFF);

        public static string FullPath { get; } = BasePath.Name + "Modules/" + ModuleName;
        public static ModuleInfo moduleInfo = null;
        public const string ModuleName = "DrasticBattle";

        private static Harmony harmony = null;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            moduleInfo = new ModuleInfo();
            moduleInfo.LoadWithFullPath(FullPath);

            harmony = new Harmony(ModuleName);
            harmony.PatchAll();

            // Runs after PatchAll so the explicit mission patches are applied to the same Harmony
            // instance.
            CombatCalculatorHarmony.MissionPatch.Init(harmony);
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();

            // moduleInfo is set in OnSubModuleLoad, which has to run before this so the version is
            // available.
            InformationManager.DisplayMessage(new InformationMessage($"DrasticBattle {moduleInfo.Version.ToString()}", Cyan_V2_2));
        }
    }

    internal class DrivenPropertiesHarmony
    {
        [HarmonyPatch(typeof(CustomGame))]
        private static class CustomGamePatch
        {
            [HarmonyPrefix, HarmonyPatch("InitializeGameModels")]
            private static bool InitializeGameModelsPrefix(IGameStarter basicGameStarter)
            {
                // Returning false replaces the whole custom battle model list. Any model the game
                // would normally register here but that is not listed below is never added.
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
            private static FieldInfo fieldStatValues = typeof(AgentDrivenProperties).GetField("_statValues", BindingFlags.NonPublic | BindingFlags.Instance);

            [HarmonyPrefix, HarmonyPatch("UpdateDrivenProperties")]
            private static bool UpdateDrivenPropertiesPrefix(Agent agent, ref float[] __result, AgentDrivenProperties __instance)
            {
                MissionGameModels.Current.AgentStatCalculateModel.UpdateAgentStats(agent, __instance);
                // The shield collision body-size adder is forced to 0 after every stat update,
                // both here and when the captain changes.
                __instance.AttributeShieldMissileCollisionBodySizeAdder = 0;
                // The stat array is read back by reflection because this prefix replaces the
                // original's return value, and skipping the original leaves nothing else to supply
                // it.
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
                    // Properties are refreshed before the stat model runs, so the stats are
                    // computed from the updated agent state.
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
                __result = ((BasicCharacterObject)troop).GetPower();
                return false;
            }
        }

        [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.CharacterObject))]
        private static class CharacterObjectPatch
        {
            [HarmonyPrefix, HarmonyPatch("GetPower")]
            private static bool GetPowerPrefix(CharacterObject __instance, ref float __result)
            {
                float num;
                float num2;
                // The result flag is unused; the call exists to fill the attack and defence
                // points. Calling the prefix method directly bypasses the patched original.
                bool flag = GetSimulationAttackPowerPrefix(__instance, out num, out num2, null);
                num *= 0.2f;
                num2 *= 0.005f;
                // Defence is weighted at 1/40 of attack before the common 0.015 scale. Note that
                // the 4000 defence base alone contributes 4000*0.005*0.015 = 0.3.
                __result = (num + num2) * 0.015f;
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
                float num = 0f;
                float num2 = 0f;
                float num3 = equipment.GetArmArmorSum() + equipment.GetHeadArmorSum() + equipment.GetHumanBodyArmorSum() + equipment.GetLegArmorSum();
                // Squaring the armor sum and dividing by total armor weight rewards more armor per
                // unit of weight. Example: sum 100 at weight 20 gives 500. With no armor the
                // term is 0, as the division would be 0/0.
                num3 = (num3 > 0f) ? (num3 * num3 / equipment.GetTotalWeightOfArmor(true)) : 0f;
                defencePoints += num3 * 10f + 4000f;
                for (EquipmentIndex equipmentIndex = EquipmentIndex.WeaponItemBeginSlot; equipmentIndex < EquipmentIndex.NumAllWeaponSlots; equipmentIndex++)
                {
                    EquipmentElement equipmentElement = equipment[equipmentIndex];
                    if (!equipmentElement.IsEmpty)
                    {
                        // Skill scales effectiveness from 0.3 at skill 0 up to 1.0 at skill 300.
                        // Example: skill 150 gives 0.3 + 0.5*0.7 = 0.65. Items with no relevant
                        // skill count in full.
                        float num4 = (equipmentElement.Item.RelevantSkill == null) ? 1f : (0.3f + __instance.GetSkillValue(equipmentElement.Item.RelevantSkill) / 300f * 0.7f);
                        float num5 = num4 * equipmentElement.Item.Effectiveness;
                        if (equipmentElement.Item.PrimaryWeapon.IsRangedWeapon)
                        {
                            for (EquipmentIndex equipmentIndex2 = EquipmentIndex.WeaponItemBeginSlot; equipmentIndex2 < EquipmentIndex.NumAllWeaponSlots; equipmentIndex2++)
                            {
                                EquipmentElement equipmentElement2 = equipment[equipmentIndex2];
                                // Only the first ammo slot found (other than the weapon itself) is
                                // added to a ranged weapon's value, and it uses the ranged
                                // weapon's skill factor.
                                if (equipmentIndex != equipmentIndex2 && !equipmentElement2.IsEmpty && equipmentElement2.Item.PrimaryWeapon.IsAmmo)
                                {
                                    num5 += num4 * equipmentElement2.Item.Effectiveness;
                                    break;
                                }
                            }
                        }
                        if (equipmentElement.Item.PrimaryWeapon.IsShield)
                        {
                            defencePoints += num5 * 10f;
                        }
                        else
                        {
                            // Attack comes only from the single best non-shield weapon, while
                            // shields add to defence instead.
                            num = MathF.Max(num, num5);
                        }
                    }
                }
                attackPoints += num;
                for (EquipmentIndex equipmentIndex3 = EquipmentIndex.Horse; equipmentIndex3 <= EquipmentIndex.HorseHarness; equipmentIndex3++)
                {
                    EquipmentElement equipmentElement3 = equipment[equipmentIndex3];
                    if (!equipmentElement3.IsEmpty)
                    {
                        num2 += equipmentElement3.Item.Effectiveness;
                    }
                }
                // The horse skill factor also scales the harness value, because num2 holds horse
                // and harness together.
                float num6 = (equipment.Horse.Item != null && equipment.Horse.Item.RelevantSkill != null) ? (0.3f + __instance.GetSkillValue(equipment.Horse.Item.RelevantSkill) / 300f * 0.7f) : 1f;
                num2 *= num6;
                attackPoints += num2 * 2.5f;
                defencePoints += num2 * 5f;
                return false;
            }
        }
    }

    internal class ItemValueModelHarmony
    {
        [HarmonyPatch(typeof(DefaultItemValueModel))]
        private static class DefaultItemValueModelPatch
        {
            private static MethodInfo _GetFactor = typeof(DefaultItemValueModel).GetMethod("GetFactor", BindingFlags.Instance | BindingFlags.NonPublic);

            [HarmonyPrefix, HarmonyPatch("CalculateTierMeleeWeapon")]
            private static bool CalculateTierMeleeWeaponPrefix(WeaponComponent weaponComponent, DefaultItemValueModel __instance, ref float __result)
            {
                // Both start at float.MinValue so the first usage always becomes the best. With no
                // usages, num keeps that value until the clamp turns it into -1.5.
                float num = float.MinValue;
                float num2 = float.MinValue;

                for (int i = 0; i < weaponComponent.Weapons.Count; i++)
                {
                    WeaponComponentData weaponComponentData = weaponComponent.Weapons[i];
                    // Thrust counts at 70% of its raw damage and swing gets a further 1.1x below,
                    // so equal thrust and swing numbers favour the swing. Speed enters as
                    // (speed/100)^1.5: a speed of 100 gives 1.0, a speed of 81 gives about 0.73.
                    float num3 = weaponComponentData.ThrustDamage * 0.7f * (float)_GetFactor.Invoke(__instance, new object[] { weaponComponentData.ThrustDamageType }) * MathF.Pow(weaponComponentData.ThrustSpeed * 0.01f, 1.5f);
                    float num4 = weaponComponentData.SwingDamage * (float)_GetFactor.Invoke(__instance, new object[] { weaponComponentData.SwingDamageType }) * MathF.Pow(weaponComponentData.SwingSpeed * 0.01f, 1.5f);
                    float num5 = MathF.Max(num3, num4 * 1.1f);
                    if (weaponComponentData.WeaponFlags.HasAnyFlag(WeaponFlags.NotUsableWithTwoHand))
                    {
                        num5 *= 0.8f;
                    }
                    if (weaponComponentData.WeaponClass == WeaponClass.ThrowingKnife || weaponComponentData.WeaponClass == WeaponClass.ThrowingAxe)
                    {
                        num5 *= 1.2f;
                    }
                    if (weaponComponentData.WeaponClass == WeaponClass.Javelin)
                    {
                        num5 *= 0.8f;
                    }

                    float num6 = weaponComponentData.WeaponLength * 0.01f;
                    // Length adds 1% per unit on top of the attack value. Example: attack value
                    // 100 with length 100 gives 0.06*100*2 - 3.5 = 8.5, which the clamp below caps
                    // at 7.5.
                    float num7 = 0.06f * (num5 * (1f + num6)) - 3.5f;
                    // Keeps the two highest tier values seen across the weapon's usages, num being
                    // the best and num2 the second. A tie with the best pushes the old best down
                    // to second place.
                    if (num7 > num2)
                    {
                        if (num7 >= num)
                        {
                            num2 = num;
                            num = num7;
                        }
                        else
                        {
                            num2 = num7;
                        }
                    }

                }

                num = MathF.Clamp(num, -1.5f, 7.5f);
                // num2 stays at float.MinValue when only one usage exists, so it is clamped only
                // once it has been set; the single-usage branch below never reads it.
                if (num2 != float.MinValue)
                {
                    num2 = MathF.Clamp(num2, -1.5f, 7.5f);
                }

                if (weaponComponent.Weapons.Count > 1)
                {
                    // The second-best usage raises the tier by a fifth-root factor. Example: num
                    // 7.5 and num2 7.5 give (1 + 9/10)^0.2, about 1.14, so the result is about
                    // 8.5.
                    __result = num * MathF.Pow(1f + (num2 + 1.5f) / (num + 2.5f), 0.2f);
                    return false;
                }

                __result = num;
                return false;
            }
        }
    }
}
