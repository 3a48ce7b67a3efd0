using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace RainbowPotions.Tests;
public class Scratch
{
    private readonly ITestOutputHelper _o;
    public Scratch(ITestOutputHelper o) { _o = o; }
    [Fact]
    public void Seeds()
    {
        for (int seed = 1; seed < 30; seed++)
        {
            Host.Level(GameHost.Manor);
            Host.Set("Host", "Potions On Every Map", false);
            Random.InitState(seed);
            GameHost.Boot();
            GameHost.StartLevel(GameHost.Wizard);
            string a = string.Join("", Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Take(4).Select(v => v.GetComponent<ValuableSmallPotion>() != null ? "P" : "."));
            Host.Level(GameHost.Wizard, seed: seed);
            string b = string.Join("", Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Take(4).Select(v => v.GetComponent<ValuableSmallPotion>() != null ? "P" : "."));
            _o.WriteLine($"{seed}: next {a}  level(default on) {b}");
        }
    }
}
