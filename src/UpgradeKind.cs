namespace RainbowPotions;

/// <summary>The upgrade a potion type grants, in PotionTypes order.</summary>
internal enum UpgradeKind
{
    Health, Stamina, ExtraJump, MapPlayerCount, TumbleLaunch, TumbleClimb, DeathHeadBattery,
    TumbleWings, SprintSpeed, CrouchRest, GrabStrength, ThrowStrength, GrabRange
}
