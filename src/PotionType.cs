using UnityEngine;

namespace RainbowPotions;

/// <summary>
/// One potion type: a single upgrade, its colors and its hints.
/// </summary>
internal sealed class PotionType
{
    public UpgradeKind Kind;
    public string Name;
    /// <summary>Tokens matched against the potion's materials.</summary>
    public string[] ItemTokens;
    /// <summary>
    /// Built-in palette color, used when shop upgrade colors are off or unusable.
    /// </summary>
    public Color Fallback;
    public string[] Hints;
}
