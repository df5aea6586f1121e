using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using static DrasticBattle.Tests.GameFixture;

namespace DrasticBattle.Tests
{
    // A horse with charge damage 10 (0.1, four times over: 0.4) runs east at 8 into a soldier on
    // foot in leather of 10, the hit point a metre short of his centre unless a test moves it.
    [Collection("Game")]
    public class HorseChargeTests
    {
        private readonly GameFixture _game;

        public HorseChargeTests(GameFixture game)
        {
            _game = game;
        }

        private Agent Horse(int chargeDamage = 10, BattleSideEnum side = BattleSideEnum.Attacker)
        {
            Agent horse = _game.Spawn(side, (EquipmentIndex.Horse, new ItemObject { HorseComponent = new HorseComponent { ChargeDamage = chargeDamage } })).MountAgent;
            horse.MovementDirection = new Vec2(1f, 0f);
            horse.Velocity = new Vec2(8f, 0f);
            return horse;
        }

        private Agent Soldier(BattleSideEnum side = BattleSideEnum.Defender, float distance = 1f)
        {
            Agent soldier = _game.Spawn(side, (EquipmentIndex.Body, Armor(ArmorComponent.ArmorMaterialTypes.Leather, 10)));
            soldier.Position = new Vec3(distance, 0f, 0f);
            return soldier;
        }

        private void Charge(Agent horse, Agent victim, Blow blow = default(Blow))
        {
            AttackCollisionData collision = new AttackCollisionData { IsHorseCharge = true, DamageType = (int)DamageTypes.Blunt, VictimHitBodyPart = BoneBodyPartType.Chest };
            _game.Mission.ChargeDamageCallback(ref collision, blow, horse, victim);
        }

        // Closing speed 8: (8 + 1) * 10 = 90, times sqrt(1) for the offset, times 0.4 gives 36. A blunt
        // 36 on 10 leather deals 22; counted four times over for stagger, 144 knocks back and down.
        [Fact]
        public void ChargeHurtsAndKnocksDownTheSoldier()
        {
            Agent soldier = Soldier();
            Charge(Horse(), soldier);
            Assert.Equal(78f, soldier.Health);
            Assert.Equal(36f, soldier.LastBlow.BaseMagnitude, 3);
            Assert.True(soldier.LastBlow.DamageCalculated);
            Assert.Equal(BlowFlags.KnockBack | BlowFlags.KnockDown, soldier.LastBlow.BlowFlag);
        }

        // Only the speed left after the victim's own along the charge counts: 8 - 2 gives 70, and 4
        // metres of offset give sqrt(4) = 2, so 140, damped to 100 * sqrt(1.4), times 0.4.
        [Fact]
        public void ChargeMagnitudeFromClosingSpeedAndOffset()
        {
            Agent soldier = Soldier(distance: 4f);
            soldier.Velocity = new Vec2(2f, 0f);
            Charge(Horse(), soldier);
            Assert.Equal(47.3286f, soldier.LastBlow.BaseMagnitude, 3);
        }

        [Fact]
        public void MountsChargeWithFourTimesTheirDamage()
        {
            Assert.Equal(0.4f, Horse().AgentDrivenProperties.MountChargeDamage, 5);
        }

        [Fact]
        public void SpawnedAgentsAndMountsCanBeChargedAndRide()
        {
            Agent horse = Horse();
            Assert.Equal(AgentFlag.CanBeCharged | AgentFlag.CanRide, horse.GetAgentFlags());
            Assert.Equal(AgentFlag.CanBeCharged | AgentFlag.CanRide, horse.RiderAgent.GetAgentFlags());
        }

        [Fact]
        public void ChargeSparesTheInvulnerableAndTheRidersFriends()
        {
            Agent invulnerable = Soldier();
            invulnerable.CurrentMortalityState = Agent.MortalityState.Invulnerable;
            Agent friend = Soldier(BattleSideEnum.Attacker);
            Charge(Horse(), invulnerable);
            Charge(Horse(), friend);
            Assert.Equal((100f, 100f), (invulnerable.Health, friend.Health));
            Assert.False(invulnerable.LastBlow.DamageCalculated || friend.LastBlow.DamageCalculated);
        }

        // A hit point beyond the victim's centre gives no magnitude, so no damage and no blow.
        [Fact]
        public void HitPointAheadOfTheVictimRegistersNoBlow()
        {
            Agent soldier = Soldier(distance: -1f);
            Charge(Horse(), soldier);
            Assert.Equal(100f, soldier.Health);
            Assert.False(soldier.LastBlow.DamageCalculated);
        }

        // Charge damage 1 gives 90 * 0.04 = 3.6, counted 14.4 for stagger: below the knock-back band,
        // so the knock-back the blow carried in is cleared.
        [Fact]
        public void WeakChargeClearsACarriedKnockBack()
        {
            Agent soldier = Soldier();
            Charge(Horse(chargeDamage: 1), soldier, new Blow { BlowFlag = BlowFlags.KnockBack });
            Assert.True(soldier.Health < 100f);
            Assert.Equal(BlowFlags.None, soldier.LastBlow.BlowFlag);
        }
    }
}
