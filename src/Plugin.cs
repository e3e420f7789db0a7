/*
 * Binds five settings and starts the Boss Rush and campaign branches on the same entries, so one
 * edit to the .cfg governs both; Unload stops both.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace P1DefensePlus;

[BepInPlugin("p1defenseplus", "P1DefensePlus", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        ConfigEntry<bool> enabled = Config.Bind(
            "General", "Activado", true, "Activa la reduccion de dano de las tropas en defensa.");
        ConfigEntry<float> normal = Config.Bind(
            "Defensa", "MultiplicadorNormal", 0.5f, "Factor del dano con defensa normal, de 0.05 a 1.");
        ConfigEntry<float> charged = Config.Bind(
            "Defensa", "MultiplicadorCargada", 0.25f, "Factor del dano con defensa cargada, de 0.05 a 1.");
        ConfigEntry<bool> hatapon = Config.Bind(
            "Defensa", "ProtegerHatapon", false, "Aplica tambien la defensa al Hatapon.");
        ConfigEntry<int> diagnostics = Config.Bind(
            "Diagnostico", "ImpactosRegistrados", 0, "Impactos registrados por modo de defensa y batalla; 0 no registra ninguno.");
        // If this Start throws, the campaign branch is never started and Load itself throws.
        BossRushDefense.Start(Log, enabled, normal, charged, hatapon, diagnostics);
        CampaignDefense.Start(Log, enabled, normal, charged, hatapon, diagnostics);
    }

    public override bool Unload()
    {
        BossRushDefense.Stop();
        CampaignDefense.Stop();
        return true;
    }
}
