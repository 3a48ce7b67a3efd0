/*
 * Gives each of the thirteen upgrade potion types its display name, hint lines and colour, and
 * maps a potion's id to one of those types. IndexFor hashes a stable id into an index into All,
 * and ColorOf turns that index into a colour. ColorOf first calls EnsureColors, which rebuilds the
 * cached palette when the game's item count or the shop-colour option changes. When the option is
 * on, the palette takes each type's colour from the first matching upgrade item in StatsManager.
 * If no item matches, or any two resulting colours are too close, it uses the built-in Fallback
 * colours instead.
 */
using UnityEngine;

namespace RainbowPotions {
    // One held effect the potion can carry. ItemTokens are words matched in the game's upgrade item names.
    // Fallback is used when no match.
    internal static class PotionTypes {
        /// <summary>
        /// Built once when the class is first used. The order of this array sets each type's index,
        /// which IndexFor, ColorOf and the _colors slots all rely on, and it also decides which
        /// type wins when an item name matches tokens of several types.
        /// </summary>
        public static readonly PotionType[] All = Build();
        /// <summary>
        /// Thirteen with the array below; IndexFor reduces ids modulo this value.
        /// </summary>
        public static int Count => All.Length;

        private static PotionType[] Build()
        {
            // Every type gets four hint lines, which HandleHints in PotionVisual picks from at
            // random. The tokens are compared against names that have been lowercased and stripped
            // of spaces, underscores and dashes, so they must be written the same way.
            return [
                new PotionType { Kind = UpgradeKind.Health, Name = "Health", ItemTokens = ["health"], Fallback = C( 70, 220,  90),
                    Hints = ["It smells like warm soup and fresh band-aids.",
                     "My heart feels... extra roomy in here?",
                     "Holding this feels like a big hug from the inside.",
                     "I feel strangely hard to break."] },
                new PotionType { Kind = UpgradeKind.Stamina, Name = "Stamina", ItemTokens = ["energy", "stamina"], Fallback = C(255, 215,  40),
                    Hints = ["It fizzes like an ice cold energy drink.",
                     "My lungs feel tingly. Like they want more air.",
                     "I could run a marathon just by looking at this.",
                     "Why do I not feel tired anymore? I have not even drunk it!"] },
                new PotionType { Kind = UpgradeKind.ExtraJump, Name = "Extra Jump", ItemTokens = ["extrajump", "jump"], Fallback = C( 40, 230, 230),
                    Hints = ["It keeps bouncing... even when it sits still.",
                     "My shoes feel springy. Boing boing.",
                     "The ground suddenly feels very optional.",
                     "I want to jump again. In the air. Twice."] },
                new PotionType { Kind = UpgradeKind.MapPlayerCount, Name = "Map Player Count", ItemTokens = ["mapplayercount", "mapplayer", "playercount"], Fallback = C( 70, 120, 255),
                    Hints = ["It whispers the names of my friends.",
                     "I feel like I am counting heads in my sleep.",
                     "Everyone feels a little closer. Even the ones far away.",
                     "My brain is drawing tiny dots on an imaginary paper."] },
                new PotionType { Kind = UpgradeKind.TumbleLaunch, Name = "Tumble Launch", ItemTokens = ["tumblelaunch", "launch"], Fallback = C(255, 140,  40),
                    Hints = ["It wants to send me into orbit. Politely.",
                     "I feel like a bowling ball with big dreams.",
                     "Something here makes me want to roll... fast. Very fast.",
                     "Tumbling sounds like a great idea right now."] },
                new PotionType { Kind = UpgradeKind.TumbleClimb, Name = "Tumble Climb", ItemTokens = ["tumbleclimb", "climb"], Fallback = C(175, 120,  55),
                    Hints = ["It is sticky. Like it grips on to things.",
                     "I get a sudden urge to climb the ceiling.",
                     "My fingers feel like tiny suction cups.",
                     "Walls look more like ladders now."] },
                new PotionType { Kind = UpgradeKind.DeathHeadBattery, Name = "Death Head Battery", ItemTokens = ["deathhead", "headbattery"], Fallback = C(160,  80, 235),
                    Hints = ["It smells like a spooky battery. Bzzzt.",
                     "I hear a skull giggling somewhere.",
                     "Even the dead would love a sip of this.",
                     "It hums a tune only ghosts can hear."] },
                new PotionType { Kind = UpgradeKind.TumbleWings, Name = "Tumble Wings", ItemTokens = ["tumblewings", "wings"], Fallback = C(255, 175, 225),
                    Hints = ["I feel feathers. Why do I feel feathers?",
                     "Flappy. It feels very, very flappy.",
                     "My back itches in two exact places.",
                     "Gravity feels like more of a suggestion."] },
                new PotionType { Kind = UpgradeKind.SprintSpeed, Name = "Sprint Speed", ItemTokens = ["sprintspeed", "speed", "sprint"], Fallback = C(240,  55,  55),
                    Hints = ["It smells like fresh sneakers on a wet floor.",
                     "Gotta go fast. I do not know why.",
                     "My legs are shaking. They want to run.",
                     "Everything looks like a finish line."] },
                new PotionType { Kind = UpgradeKind.CrouchRest, Name = "Crouch Rest", ItemTokens = ["crouchrest", "crouch"], Fallback = C( 50, 190, 150),
                    Hints = ["Cozy. It feels like a nap on the floor.",
                     "Why do I want to curl up in a tiny ball?",
                     "This potion would make a great pillow.",
                     "My knees say: sit down and relax a little."] },
                new PotionType { Kind = UpgradeKind.GrabStrength, Name = "Grab Strength", ItemTokens = ["grabstrength", "strength"], Fallback = C(230,  55, 200),
                    Hints = ["Squeezing this makes my fists tingle.",
                     "It feels like lifting a mountain with two fingers.",
                     "My grip feels like a crab with a grudge.",
                     "Heavy things look a lot lighter now."] },
                new PotionType { Kind = UpgradeKind.ThrowStrength, Name = "Throw Strength", ItemTokens = ["grabthrow", "throw"], Fallback = C(205, 255,  55),
                    Hints = ["My arm itches. It really wants to throw something.",
                     "I want to yeet things. Far. Very far.",
                     "Everything around me looks throwable.",
                     "I feel like a pitcher in the final inning."] },
                new PotionType { Kind = UpgradeKind.GrabRange, Name = "Grab Range", ItemTokens = ["grabrange", "range"], Fallback = C(150, 160, 255),
                    Hints = ["My arms feel... longer?",
                     "I can almost touch stuff from way over there.",
                     "Things look so close now, even the far ones.",
                     "My hands have started stretching on their own."] },
            ];
        }

        /// <summary>
        /// Used instead of a type's own Hints whenever the held potion is in the rainbow set.
        /// </summary>
        public static readonly string[] RainbowHints =
        [
            "It cannot decide which color it wants to be.",
            "Three smells at once. THREE!",
            "This one feels extra lucky. Like, triple lucky.",
            "It sparkles like a disco ball in a bottle.",
            "Every color is whispering a different secret to me."
        ];

        // Live palette, built from the game's own Item assets (StatsManager.itemDictionary), found by the word
        // 'upgrade' in the asset name plus a keyword from ItemTokens. Rebuilt when the item count changes.
        // Any miss falls back to the built-in value.
        public static int IndexFor(int stableId) {
            // Knuth multiplicative hash, so consecutive potion ids do not get steps.
            unchecked {
                // The cast to uint makes negative ids wrap to large positive values, and unchecked
                // lets the multiply overflow silently instead of throwing.
                uint x = (uint)stableId * 0x9E3779B1u;
                // Folds high bits into the low ones, because the modulo below by a small Count
                // would otherwise depend mostly on the low bits of the product.
                x ^= x >> 15;
                // Always between 0 and Count-1. For example, if x ends up as 27, then 27 % 13 = 1,
                // which selects Stamina.
                return (int)(x % (uint)Count);
            }
        }

        /// <summary>
        /// The index must lie in 0..Count-1, as IndexFor returns. Each call may trigger a palette
        /// rebuild, so callers comparing colours between frames see palette changes.
        /// </summary>
        public static Color ColorOf(int index) {
            EnsureColors();
            return _colors[index];
        }

        private static Color[] _colors = null!;
        /// <summary>
        /// Starts at -1 so the first call always builds. It also records -1 when reading the item
        /// count threw.
        /// </summary>
        private static int _colorsBuiltForItemCount = -1;

        /// <summary>
        /// Converts 0-255 channels to Unity's 0-1 range with full alpha. For example, C(255, 215,
        /// 40) gives roughly (1, 0.84, 0.16).
        /// </summary>
        private static Color C(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1f);

        private static void EnsureColors() {
            int itemCount = -1;
            // The count is 0 when StatsManager has no instance yet, and stays -1 if reading it
            // throws.
            try { itemCount = StatsManager.instance != null ? StatsManager.instance.itemDictionary.Count : 0; } catch { }
            // The cache stays valid only while the item count and the shop-colour option both
            // match what the last build used.
            if (_colors != null && _colorsBuiltForItemCount == itemCount && _builtWithShop == Plugin.UseShopColors.Value)
                return;
            _builtWithShop = Plugin.UseShopColors.Value;

            Color[] result = new Color[Count];
            // Every slot starts as its built-in colour, so types with no matching item keep their
            // Fallback.
            for (int i = 0; i < Count; i++) result[i] = All[i].Fallback;

            bool any = false;
            // A shop lookup is attempted only with the option on and at least one item known.
            if (Plugin.UseShopColors.Value && itemCount > 0) {
                bool[] found = new bool[Count];
                Color[] shop = new Color[Count];
                try {
                    foreach (var e in StatsManager.instance.itemDictionary) {
                        Item it = e.Value;
                        if (it == null || it.colorPreset == null) continue;
                        // Prefers the dictionary key over the asset name. For example, a key
                        // "Upgrade_Map-Player Count" becomes "upgrademapplayercount", which
                        // contains both "upgrade" and the token "mapplayercount".
                        string n = (e.Key ?? it.name ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
                        if (!n.Contains("upgrade")) continue;
                        for (int type = 0; type < Count; type++) {
                            // A type already filled is skipped, so the first matching item in
                            // dictionary order supplies its colour.
                            if (found[type]) continue;
                            string[] toks = All[type].ItemTokens;
                            foreach (string tok in toks) {
                                if (n.Contains(tok)) {
                                    found[type] = true;
                                    shop[type] = it.colorPreset.GetColorMain();
                                    break;
                                }
                            }
                            // Stops after the first type matched, so one item colours at most one
                            // type, and the earliest unfilled type in All gets it.
                            if (found[type]) break;
                        }
                    }
                } catch (System.Exception ex) {
                    // An exception ends the scan, but matches found before it are kept and still
                    // merged below.
                    Plugin.Log.LogWarning("Could not read shop upgrade colors: " + ex.Message);
                }

                Color[] merged = new Color[Count];
                int hits = 0;
                for (int i = 0; i < Count; i++) {
                    if (found[i]) { merged[i] = shop[i]; hits++; }
                    else merged[i] = result[i];
                }
                // All or nothing: the shop colours are used only if at least one matched and no
                // two of the thirteen merged colours are too close. Otherwise the whole built-in
                // palette is used, even when some items matched.
                if (hits > 0 && AreDistinct(merged)) {
                    result = merged; any = true;
                    Plugin.Log.LogInfo($"Using shop upgrade colors ({hits}/{Count} matched).");
                } else {
                    Plugin.Log.LogInfo($"Shop upgrade colors not usable (matched {hits}/{Count}, distinct={AreDistinct(merged)}). Using built-in palette.");
                }
            }

            // The fallback palette is stored with the current count (0 or -1), so a later call
            // with a real count rebuilds it.
            if (!any && itemCount <= 0) {
                // Stats manager not ready yet. Keep fallback but build again next access until it is.
                _colors = result; _colorsBuiltForItemCount = itemCount; return;
            }

            _colors = result;
            _colorsBuiltForItemCount = itemCount;
            // Logs the final palette once per rebuild; the early return above skips this while the
            // item count is not yet positive.
            for (int i = 0; i < Count; i++)
                Plugin.Log.LogInfo($"  potion color {All[i].Name}: {ColorUtility.ToHtmlStringRGB(result[i])}");
        }

        /// <summary>
        /// Compares every pair of colours by straight-line RGB distance. For example, (1, 0, 0) and
        /// (0.95, 0.05, 0) are about 0.07 apart, which is under 0.12, so the palette counts as not
        /// distinct.
        /// </summary>
        private static bool AreDistinct(Color[] c) {
            for (int i = 0; i < c.Length; i++)
                for (int j = i + 1; j < c.Length; j++) {
                    float dr = c[i].r - c[j].r, dg = c[i].g - c[j].g, db = c[i].b - c[j].b;
                    if (Mathf.Sqrt(dr * dr + dg * dg + db * db) < 0.12f) return false;
                }
            return true;
        }

        /// <summary>
        /// Holds the option value from the last build; flipping UseShopColors makes the check above
        /// fail and forces a rebuild.
        /// </summary>
        private static bool _builtWithShop;
    }
}
