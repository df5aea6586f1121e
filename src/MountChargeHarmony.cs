/*
 * Replaces mounted charge combat in missions with Harmony patches. The charge damage callback is
 * handled entirely by the prefix, which calls Mission's private collision-result and
 * blow-registration methods through reflection. Horse charge damage stats are multiplied after the
 * stat model computes them. Charge blow magnitude is recomputed from closing speed and where the
 * hit lands. Every agent gets the charge and ride flags: a prefix adds them to any flag
 * assignment, and a spawn postfix reassigns the current flags so the rider and its mount go
 * through that prefix.
 */
using HarmonyLib;
using System;
using SandBox.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;

namespace DrasticBattle
{
    internal class MountChargeHarmony
    {

        public MountChargeHarmony()
        {

        }

        [HarmonyPatch(typeof(Mission))]
        private static class MissionPatch
        {
            /// <summary>
            /// Looked up once by name; the argument arrays passed to it must follow its parameter
            /// order, because its ref and out results are read back by array index.
            /// </summary>
            private static MethodInfo MethodGetAttackCollisionResults = typeof(Mission).GetMethod("GetAttackCollisionResults", BindingFlags.Instance | BindingFlags.NonPublic);


            [HarmonyPrefix]
            [HarmonyPatch("ChargeDamageCallback")]
            private static bool ChargeDamageCallbackPrefix(ref AttackCollisionData collisionData, Blow blow, Agent attacker, Agent victim, Mission __instance)
            {
                // Invulnerable victims are ignored, and a mount carrying a rider never damages a
                // friend of that mount.
                if (victim.CurrentMortalityState != Agent.MortalityState.Invulnerable && (attacker.RiderAgent == null || !victim.IsFriendOf(attacker)))
                {
                    WeaponComponentData shieldOnBack;
                    CombatLogData combatLog;

                    // Index 8 carries collisionData in and out; indexes 9 and 10 are out slots
                    // that start as null and receive the back shield and the combat log.
                    object[] arguments = {
                            attacker, victim, null, 1f, MissionWeapon.Invalid, false, false, false, collisionData, null, null };
                    MethodGetAttackCollisionResults.Invoke(__instance, arguments);

                    // Invoke writes ref and out results into the array, not into the locals, so
                    // they have to be copied back.
                    collisionData = (AttackCollisionData)arguments[8];
                    shieldOnBack = (WeaponComponentData)arguments[9];
                    combatLog = (CombatLogData)arguments[10];

          

                    if (collisionData.CollidedWithShieldOnBack && shieldOnBack != null && victim != null && victim.IsMainAgent)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(GameTexts.FindText("ui_hit_shield_on_back").ToString(), Color.ConvertStringToColor("#FFFFFFFF")));
                    }

                    // A charge that inflicts no damage registers no blow at all, so it causes no
                    // knockback or knockdown either.
                    if (collisionData.InflictedDamage > 0f)
                    {
                        
                        blow.BaseMagnitude = collisionData.BaseMagnitude;
                        blow.MovementSpeedDamageModifier = collisionData.MovementSpeedDamageModifier;
                        blow.InflictedDamage = collisionData.InflictedDamage;
                        blow.SelfInflictedDamage = collisionData.SelfInflictedDamage;
                        blow.AbsorbedByArmor = collisionData.AbsorbedByArmor;
                        // Setting DamageCalculated tells blow handling to use the values copied in
                        // from the collision results.
                        blow.DamageCalculated = true;
                        if (MissionGameModels.Current.AgentApplyDamageModel.DecideAgentKnockedBackByBlow(attacker, victim, ref collisionData, null, ref blow))
                        {
                            blow.BlowFlag |= BlowFlags.KnockBack;
                        }
                        else
                        {
                            // Knockback is cleared when the model declines, but knockdown is only
                            // ever added and is never cleared here.
                            blow.BlowFlag &= ~BlowFlags.KnockBack;
                        }
                        if (MissionGameModels.Current.AgentApplyDamageModel.DecideAgentKnockedDownByBlow(attacker, victim, ref collisionData, null, ref blow))
                        {
                            blow.BlowFlag |= BlowFlags.KnockDown;
                        }

                        // Index 4 returns the updated collision data and index 6 returns the
                        // combat log from the blow registration.
                        arguments = new object[] { attacker, victim, null, blow, collisionData, default(MissionWeapon), combatLog };
                        MethodRegisterBlow.Invoke(__instance, arguments);
                        
                        collisionData = (AttackCollisionData)arguments[4];
                        combatLog = (CombatLogData)arguments[6];
                    }                    
                }
                return false;
            }

            private static MethodInfo MethodRegisterBlow = typeof(Mission).GetMethod("RegisterBlow", BindingFlags.Instance | BindingFlags.NonPublic);

        }

        [HarmonyPatch(typeof(SandboxAgentStatCalculateModel))]
        private static class SandboxAgentStatCalculateModelPatch
        {

            [HarmonyPostfix]
            [HarmonyPatch("UpdateHorseStats")]
            private static void UpdateHorseStatsPostfix(Agent agent, AgentDrivenProperties agentDrivenProperties)
            {
                // As a postfix, this quadruples whatever charge damage the horse stat update
                // produced, for example 10 becomes 40.
                agentDrivenProperties.MountChargeDamage *= 4.0f;
            }
        }

        [HarmonyPatch(typeof(MissionCombatMechanicsHelper))]
        private static class MissionCombatMechanicsHelperPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch("ComputeBlowMagnitudeFromHorseCharge")]
            public static bool ComputeBlowMagnitudeFromHorseChargePrefix(in AttackInformation attackInformation, in AttackCollisionData acd, Vec2 attackerAgentVelocity, Vec2 victimAgentVelocity, out float baseMagnitude, out float specialMagnitude)
            {
                Vec2 chargerMovementDirection = attackInformation.AttackerAgentMovementDirection;
                // The victim's own velocity projected onto the charge direction is removed, so a
                // victim moving away in that direction reduces the closing speed.
                Vec2 victimVelocityAlongCharge = chargerMovementDirection * Vec2.DotProduct(victimAgentVelocity, chargerMovementDirection);
                Vec2 closingVelocity = attackerAgentVelocity - victimVelocityAlongCharge;

                Vec3 victimPosition = attackInformation.VictimAgentPosition;
                float dotProduct;
                float chargeSpeed;
                float impact;
                dotProduct = ChargeDamageDotProduct(victimPosition, chargerMovementDirection, acd.CollisionGlobalPosition);

                // Only the attacker's speed left after removing the victim's speed along the
                // charge direction counts. The +1 keeps a near-stationary charge from being zero;
                // a closing speed of 4 gives chargeSpeed = 50.
                chargeSpeed = (closingVelocity.Length + 1f) * 10f;
                impact = dotProduct * chargeSpeed;
                // Impact above 100 is softened by a square root: an impact of 400 becomes 100 *
                // sqrt(4) = 200.
                if (impact > 100f)
                    impact = 100f * MathF.Sqrt(0.01f * impact);
                // Both magnitudes get the same value, and returning false skips the game's own
                // computation.
                baseMagnitude = impact * attackInformation.AttackerAgentMountChargeDamageProperty;
                specialMagnitude = baseMagnitude;

                return false;
            }

            private static float ChargeDamageDotProduct(Vec3 victimPosition, Vec2 chargerMovementDirection, Vec3 collisionPoint)
            {
                // Measures in the ground plane how far the victim lies past the collision point
                // along the charge direction.
                Vec2 offset = victimPosition.AsVec2 - collisionPoint.AsVec2;
                float projection = Vec2.DotProduct(offset, chargerMovementDirection);
                // A victim at or behind the collision point gives 0, and so zero magnitude; a
                // projection of 4 gives 2, which with chargeSpeed 50 makes an impact of 100.
                float result = projection > 0f ? MathF.Sqrt(projection) : 0f;
                return result;
            }
        }

        [HarmonyPatch(typeof(Agent))]
        private static class AgentSetAgentFlagsPatch
        {

            [HarmonyPrefix]
            [HarmonyPatch("SetAgentFlags")]
            public static void SetAgentFlagsPrefix(ref AgentFlag agentFlags)
            {
                // Existing flags are kept; only CanBeCharged and CanRide are added to every flag
                // assignment.
                agentFlags |= AgentFlag.CanBeCharged | AgentFlag.CanRide;
            }
        }

        [HarmonyPatch(typeof(Mission))]
        private static class MissionSpawnAgentPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("SpawnAgent")]
            public static Agent SpawnAgentPostfix(Agent __result)
            {
                // Reassigning the agent's current flags runs them through the SetAgentFlags
                // prefix, adding the charge and ride flags for the rider and for any mount.
                __result.SetAgentFlags(__result.GetAgentFlags());
                if (__result.MountAgent != null)
                    __result.MountAgent.SetAgentFlags(__result.MountAgent.GetAgentFlags());

                return __result;
            }
        }
    }
}
