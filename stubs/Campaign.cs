// Plain stand-in of the host game: only the campaign and sandbox types and members that src/ uses.
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.CampaignSystem
{
    public class CharacterObject : BasicCharacterObject
    {
        /// <summary>
        /// Always 0 here; the game's CharacterObject works a troop's power out of the troop itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetPower() => 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetSimulationAttackPower(out float attackPoints, out float defencePoints, Equipment equipment = null)
        {
            // Both points are 0 here, whatever the equipment; the game's method works them out of
            // the troop and its gear.
            attackPoints = defencePoints = 0f;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultMilitaryPowerModel
    {
        /// <summary>
        /// Always 0 here; the game's model works a troop's power out of the troop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDefaultTroopPower(CharacterObject troop) => 0f;
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public class TroopRoster
    {
    }
}

namespace SandBox.GameComponents
{
    public class SandboxAgentStatCalculateModel : GameModel
    {
        // Plain: a carried shield widens the body that stops missiles by its length.
        public void UpdateAgentStats(Agent agent, AgentDrivenProperties agentDrivenProperties)
        {
            if (agent.IsMount)
            {
                UpdateHorseStats(agent, agentDrivenProperties);
                return;
            }
            // Sets only the missile body size adder for a person and the charge damage for a
            // mount; the game's model sets many more driven properties of every agent.
            MissionWeapon shield = agent.GetShield();
            agentDrivenProperties.AttributeShieldMissileCollisionBodySizeAdder = shield.IsEmpty ? 0f : shield.CurrentUsageItem.GetRealWeaponLength();
        }

        // The horse's charge damage is a percentage.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateHorseStats(Agent agent, AgentDrivenProperties agentDrivenProperties)
        {
            agentDrivenProperties.MountChargeDamage = agent.SpawnEquipment.Horse.Item.HorseComponent.ChargeDamage * 0.01f;
        }

        public float GetWeaponDamageMultiplier(Agent agent, WeaponComponentData weapon) => 1f;
    }

    // Plain: the damage model leaves damage as it is and asks the combat helper for stagger.
    public class SandboxAgentApplyDamageModel : GameModel
    {
        public bool DecideAgentKnockedBackByBlow(Agent attackerAgent, Agent victimAgent, ref AttackCollisionData collisionData, WeaponComponentData attackerWeapon, ref Blow blow) =>
            MissionCombatMechanicsHelper.DecideAgentKnockedBackByBlow(attackerAgent, victimAgent, in collisionData, attackerWeapon, in blow);

        public bool DecideAgentKnockedDownByBlow(Agent attackerAgent, Agent victimAgent, ref AttackCollisionData collisionData, WeaponComponentData attackerWeapon, ref Blow blow) =>
            MissionCombatMechanicsHelper.DecideAgentKnockedDownByBlow(attackerAgent, victimAgent, in collisionData, attackerWeapon, in blow);

        public float CalculatePassiveAttackDamage(BasicCharacterObject attackerCharacter, in AttackCollisionData collisionData, float baseDamage) => baseDamage;

        public float CalculateShieldDamage(in AttackInformation attackInformation, float baseDamage) => baseDamage;

        public float CalculateStaggerThresholdMultiplier(Agent defenderAgent) => 1f;
    }

    public class SandboxBattleInitializationModel : GameModel
    {
    }

    public class SandboxBattleSpawnModel : GameModel
    {
    }
}
