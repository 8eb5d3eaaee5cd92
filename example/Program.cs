// The example host: does the part of the engine, the mod loader and the game, and no more. It
// boots the stand-in game with the plugin file, opens the lobby with the LaneClashRun mode picked
// and the local player joined, then plays each line of standard input: a host action, or else a
// command typed into the game console by the local player. The working directory is the game root.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using Console = System.Console;
using StandIn;
using UnityEngine;

Output.Printed += Console.WriteLine;
// --sin-pestana: a character select screen without the shape the lobby tab needs.
string plugin = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "LaneClash.dll");
Game.Boot(Directory.GetCurrentDirectory(), plugin);
NetworkUser local = Game.OpenLobby("LaneClashRun", "Jugador", !args.Contains("--sin-pestana"));

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    try
    {
        switch (w[0])
        {
            case "start": Game.StartRun(); break;
            case "wait": Engine.Wait(F(1)); break;
            case "key": Game.Press(Enum.Parse<KeyCode>(w[1], true)); break;
            case "goto":
                if (!Game.Goto(local, new Vector3(F(1), F(2), F(3)))) Console.WriteLine("(no tienes cuerpo ahora mismo)");
                break;
            case "fire":
                // Holding the primary skill, aimed where the body faces, as holding the mouse button does.
                float seconds = F(1);
                CharacterBody body = local.master ? local.master.GetBody() : null;
                if (!body) { Console.WriteLine("(no tienes cuerpo ahora mismo)"); break; }
                body.inputBank.aimDirection = body.transform.forward;
                body.inputBank.skill1.PushState(true);
                Engine.Wait(seconds);
                if (body) body.inputBank.skill1.PushState(false);
                break;
            case "join": Game.Join(w[1]); break;
            case "as":
                NetworkUser user = Game.User(w[1]);
                if (user) Game.Submit(user, string.Join(" ", w.Skip(2)));
                else Console.WriteLine($"(no hay ningun jugador llamado {w[1]})");
                break;
            case "click":
                if (!StandIn.Screen.Click(w[1])) Console.WriteLine($"(no hay ningun boton activo llamado {w[1]})");
                break;
            case "screen": Console.Write(StandIn.Screen.Dump()); break;
            default: Game.Submit(local, line.Trim()); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        Console.WriteLine($"(no entiendo \"{line.Trim()}\": {e.Message})");
    }
}
