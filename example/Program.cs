using System;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.CustomBattle;

// Does the game's part: starts the module from its manifest, as the game does at launch, then
// plays one short custom battle in which a horse charges a soldier on foot.
internal static class Program
{
    private static void Main()
    {
        Module.LoadModule("DrasticBattle");

        Mission mission = new CustomGame().StartBattle();
        BasicCharacterObject rider = new BasicCharacterObject();
        rider.Equipment[EquipmentIndex.Horse] = new EquipmentElement(new ItemObject { HorseComponent = new HorseComponent { ChargeDamage = 10 } });
        BasicCharacterObject soldier = new BasicCharacterObject();
        soldier.Equipment[EquipmentIndex.Body] = new EquipmentElement(new ItemObject { Weight = 5f, ArmorComponent = new ArmorComponent { BodyArmor = 10, MaterialType = ArmorComponent.ArmorMaterialTypes.Leather } });
        Agent horse = mission.SpawnAgent(rider, BattleSideEnum.Attacker).MountAgent;
        Agent victim = mission.SpawnAgent(soldier, BattleSideEnum.Defender);
        horse.MovementDirection = new Vec2(1f, 0f);
        horse.Velocity = new Vec2(8f, 0f);
        victim.Position = new Vec3(1f, 0f, 0f);

        // The horse, at 8, meets the soldier a metre short of his centre.
        AttackCollisionData collision = new AttackCollisionData { IsHorseCharge = true, DamageType = (int)DamageTypes.Blunt, VictimHitBodyPart = BoneBodyPartType.Chest };
        Console.WriteLine($"Soldier's health before the charge: {victim.Health}");
        mission.ChargeDamageCallback(ref collision, default(Blow), horse, victim);
        Console.WriteLine($"Soldier's health after the charge: {victim.Health}, blow: {victim.LastBlow.BlowFlag}");
    }
}
