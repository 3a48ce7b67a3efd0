// Stand-in for the SharedUpgradesPlus mod's service that snapshots the team's upgrade levels for late joiners.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SharedUpgradesPlus.Services;

public static class SnapshotService
{
    // For each "playerUpgrade..." record, the highest level among the players other than excludeSteamID.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Dictionary<string, int> SnapshotTeamMaxLevels(string excludeSteamID)
    {
        Dictionary<string, int> result = new Dictionary<string, int>();
        if (StatsManager.instance == null) return result;
        foreach (KeyValuePair<string, Dictionary<string, int>> record in StatsManager.instance.dictionaryOfDictionaries)
        {
            if (!record.Key.StartsWith("playerUpgrade", StringComparison.Ordinal)) continue;
            int best = 0;
            foreach (KeyValuePair<string, int> level in record.Value)
            {
                if (level.Key != excludeSteamID && level.Value > best) best = level.Value;
            }
            result[record.Key] = best;
        }
        return result;
    }
}
