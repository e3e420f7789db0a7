// The host's part, and no more. As BepInEx: creates the plug-in, calls Load, and at the end
// Unload. As the game: builds a Boss Rush battle (P1S) and a campaign battle (P1), plays the hits
// given on the command line in each through its damage calculator, then calls Game.terminate.
// A hit is COMMAND:POWER, with :hatapon for a hit on the Hatapon and :fallo for a failed rhythm.
// tabla=sin-defensa or tabla=conflicto builds the song table with no defense row, or with defense
// rows on commands 2 and 3; terminar calls Game.terminate and descargar Unload where they stand.
using System;
using System.Globalization;
using System.Linq;
using P1DefensePlus;

var plugin = new Plugin();
plugin.Load();
uint[] defense = args.Contains("tabla=sin-defensa") ? [] : args.Contains("tabla=conflicto") ? [2, 3] : [2];
// The two battles are of unrelated types from one source, so they are played alike as dynamic.
(string Name, dynamic Battle)[] battles = [("Boss Rush", new P1S.Game.Battle(defense)), ("Campana", new P1.Game.Battle(defense))];
foreach (string argument in args.Where(argument => !argument.StartsWith("tabla=")))
{
    if (argument == "descargar")
    {
        plugin.Unload();
        continue;
    }
    foreach ((string name, dynamic battle) in battles)
    {
        if (argument == "terminar")
        {
            battle.Game.terminate();
            continue;
        }
        string[] parts = argument.Split(':');
        dynamic target = parts.Contains("hatapon") ? battle.Hatapon : battle.Unit;
        int damage = battle.Play(target, int.Parse(parts[0]), float.Parse(parts[1], CultureInfo.InvariantCulture), parts.Contains("fallo"));
        Console.WriteLine($"[{name}] {argument}: potencia={parts[1]}, dano={damage}, HP={target.info_.hitPoint}");
    }
}
foreach ((_, dynamic battle) in battles)
{
    battle.Game.terminate();
}
plugin.Unload();
