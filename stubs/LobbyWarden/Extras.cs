// Stand-in for the LobbyWarden mod's upgrade call that grants a player an upgrade privately.
using System.Collections.Generic;

namespace LobbyWarden;

public static class Extras
{
    public record Grant(string SteamID, string UpgradeName, int Amount, bool IsPrivate);

    // The mod's own switch; while off, Upgrade does nothing and returns false.
    public static bool Enabled = true;

    // Every upgrade this mod granted, in order.
    public static readonly List<Grant> Grants = new List<Grant>();

    // Raises the player's "playerUpgrade<upgradeName>" level by amount; false when off or the upgrade is unknown.
    public static bool Upgrade(PlayerAvatar player, string upgradeName, int amount, bool isPrivate)
    {
        if (!Enabled || player == null || StatsManager.instance == null) return false;
        string steamId = SemiFunc.PlayerGetSteamID(player);
        if (string.IsNullOrEmpty(steamId)
            || !StatsManager.instance.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgradeName, out Dictionary<string, int> levels))
        {
            return false;
        }
        levels.TryGetValue(steamId, out int have);
        levels[steamId] = have + amount;
        Grants.Add(new Grant(steamId, upgradeName, amount, isPrivate));
        return true;
    }
}
