/*
 * Each case starts from a deleted .cfg, so defaults apply unless the case writes its own lines,
 * and Dispose unloads so no hook or patch carries into the next case. Assertions read damage, hit
 * points and captured log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using P1DefensePlus;
using Xunit;

namespace Tests;

/// <summary>
/// What the plug-in does, each case through its Load and a battle of the game stand-in. The
/// defense branches keep static state, so these tests stay in one class, which runs them one at
/// a time.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private const string ConfigPath = "BepInEx/config/p1defenseplus.cfg";
    /// <summary>
    /// Receives console output, where Lines looks for the plug-in's log text.
    /// </summary>
    private readonly StringWriter log = new();
    private Plugin? plugin;

    public PluginTests()
    {
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }
        Console.SetOut(log);
    }

    public void Dispose() => plugin?.Unload();

    /// <summary>
    /// Cases count these lines to check how often a message was written.
    /// </summary>
    private string[] Lines(string text) => log.ToString().Split('\n').Where(line => line.Contains(text)).ToArray();

    /// <summary>
    /// Starts the plug-in as BepInEx does, on a .cfg of these lines when any are given. On a
    /// processor that NativeCalculatorHook refuses, checks that refusal and gives false.
    /// </summary>
    private bool Load(params string[] settings)
    {
        if (settings.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllLines(ConfigPath, settings);
        }
        plugin = new Plugin();
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            Assert.Throws<PlatformNotSupportedException>(plugin.Load);
            return false;
        }
        plugin.Load();
        return true;
    }

    [Fact]
    public void Start_WritesTheSettingsAndReadsAnEditedValueOnTheNextStart()
    {
        if (!Load())
        {
            return;
        }
        string settings = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "Activado = True", "MultiplicadorNormal = 0.5", "MultiplicadorCargada = 0.25", "ProtegerHatapon = False", "ImpactosRegistrados = 0" })
        {
            Assert.Contains(line, settings);
        }
        Assert.Single(Lines("Soporte P1S conectado"));
        Assert.Single(Lines("Soporte de campana conectado"));
        plugin!.Unload();
        // The edited file must be read on the next Load: 40 times 0.1 deals 4.
        File.WriteAllText(ConfigPath, settings.Replace("MultiplicadorNormal = 0.5", "MultiplicadorNormal = 0.1"));
        Load();
        var battle = new P1S.Game.Battle();
        Assert.Equal(4, battle.Play(battle.Unit, 9, 40f));
    }

    [Fact]
    public void Defense_ScalesAUnitHitByTheModeOfItsCommand()
    {
        if (!Load())
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        // Command 9 halves 40 to 20 while the caller's HitInfo keeps 40, since only a copy is
        // scaled.
        Assert.Equal(20, battle.Play(battle.Unit, 9, 40f));
        Assert.Equal(40f, battle.LastHit!.hitPower);
        // 24 is charged (40 times 0.25 gives 10); 1 is no defense; a failed rhythm cancels
        // defense.
        Assert.Equal(10, battle.Play(battle.Unit, 24, 40f));
        Assert.Equal(40, battle.Play(battle.Unit, 1, 40f));
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f, rhythmFailed: true));
        // Command 0 falls back to the last action, the 9 above.
        Assert.Equal(20, battle.Play(battle.Unit, 0, 40f));
        // 1000 less 20, 10, 40, 40 and 20 leaves 870.
        Assert.Equal(870, battle.Unit.info_!.hitPoint);
        Assert.Empty(Lines("Impacto:"));
    }

    [Fact]
    public void Campaign_ScalesAUnitHitByTheModeOfItsCommand()
    {
        if (!Load())
        {
            return;
        }
        var battle = new P1.Game.Battle();
        Assert.Equal(20, battle.Play(battle.Unit, 9, 40f));
        // The campaign types reach the same factors: 19 is charged, giving 10.
        Assert.Equal(10, battle.Play(battle.Unit, 19, 40f));
        Assert.Equal(40, battle.Play(battle.Unit, 1, 40f));
    }

    [Theory]
    [InlineData(new uint[] { })]
    [InlineData(new uint[] { 2, 3 })]
    public void Table_WithoutOneDefenseFamilyWarnsOnceAndKeepsTheDamage(uint[] defenseCommands)
    {
        if (!Load())
        {
            return;
        }
        var battle = new P1S.Game.Battle(defenseCommands);
        // Both hits keep 40 because the invalid mapping stays cached, so the warning appears once.
        // The dump holds two rows besides the defense rows given.
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f));
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f));
        Assert.Single(Lines("No se pudo identificar"));
        Assert.Equal(2 + defenseCommands.Length, Lines("Tabla de canciones:").Length);
    }

    [Theory]
    [InlineData("True", 20)]
    [InlineData("False", 40)]
    public void Hatapon_IsCoveredOnlyWhileItsSettingIsOn(string protect, int damage)
    {
        if (!Load("[Defensa]", "ProtegerHatapon = " + protect))
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        // The Hatapon hit is halved only while ProtegerHatapon is True.
        Assert.Equal(damage, battle.Play(battle.Hatapon, 9, 40f));
    }

    [Fact]
    public void Diagnostics_LogTheFirstHitsOfEachMode()
    {
        if (!Load("[Diagnostico]", "ImpactosRegistrados = 1"))
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        foreach (int command in new[] { 9, 9, 19, 19, 1, 1 })
        {
            battle.Play(battle.Unit, command, 40f);
        }
        string[] lines = Lines("Impacto:");
        // With a limit of 1, the pairs of commands give one line each for Normal, Charged and
        // None.
        Assert.Equal(3, lines.Length);
        Assert.Contains("defensa=Normal, cmd=9, ultima=0, ritmoFallado=False, potencia=40->20, potenciaTrasCalculo=20, dano=20, HP=1000->980", lines[0]);
    }

    [Fact]
    public void Terminate_DropsTheTableSoTheNextHitReadsItAgain()
    {
        if (!Load())
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        Assert.Equal(20, battle.Play(battle.Unit, 9, 40f));
        battle.Songs.commandParams_.RemoveAll(row => row.command == 2);
        // The table was read once for the battle.
        Assert.Equal(20, battle.Play(battle.Unit, 9, 40f));
        battle.Game.terminate();
        // terminate dropped the cache, so this hit rereads the altered table, finds no defense
        // family and keeps 40.
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f));
        Assert.Single(Lines("No se pudo identificar"));
    }

    [Fact]
    public void Unload_RemovesTheDetourAndThePatch()
    {
        if (!Load())
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        Assert.Equal(20, battle.Play(battle.Unit, 9, 40f));
        plugin!.Unload();
        // After Unload the detour no longer scales hits, and no terminate prefix remains.
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f));
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(P1S.Game.Game), "terminate"))?.Prefixes ?? []);
    }

    [Theory]
    [InlineData("[Defensa]", "MultiplicadorNormal = 1.5")]
    [InlineData("[General]", "Activado = False")]
    public void Damage_StaysWithAFactorOutOfRangeOrThePluginOff(string section, string setting)
    {
        if (!Load(section, setting))
        {
            return;
        }
        var battle = new P1S.Game.Battle();
        // A factor of 1.5 falls back to 1, and Activado False skips scaling, so both keep 40.
        Assert.Equal(40, battle.Play(battle.Unit, 9, 40f));
    }
}
