// The start: starts the engine, the game and the plugin through the stand-ins, then reads commands
// from standard input, one a line (see README), and at the end of input destroys the plugin and exits.
using System;
using System.Globalization;
using RoomTools.Example;
using UnityEngine;

Debug.EchoToConsole = false;
bool guest = args.Length > 0 && args[0] == "guest";
using Host host = Host.Start(hostRoom: !guest, logToConsole: true);
if (guest) GameStandIn.JoinRoom("Their room", Host.RemoteHost);
Console.WriteLine(guest
    ? $"RoomTools example: the plugin is loaded and the local player is a guest in a room that {Host.RemoteHost} hosts. Type help for the commands."
    : "RoomTools example: the plugin is loaded and the local player hosts a room. Type help for the commands.");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "frames": host.Frames(int.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "key": host.Key(argument); break;
            case "hold": host.Hold(argument); break;
            case "release": host.Release(argument); break;
            case "show": Console.Write(host.Show()); break;
            case "click": host.Click(int.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "set":
                string[] parts = argument.Split(' ', 2);
                host.Set(int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? parts[1] : string.Empty);
                break;
            case "join":
                bool slow = argument.EndsWith(" slow", StringComparison.OrdinalIgnoreCase);
                string name = slow ? argument.Substring(0, argument.Length - 5).Trim() : argument;
                Console.WriteLine(GameStandIn.AddRemotePlayer(name, !slow) is { } player ? $"{player.NickName} joined." : "The room is closed or full.");
                StandInPlayer.Frame();
                break;
            case "leave": Console.WriteLine(GameStandIn.RemoveRemotePlayer(argument) ? $"{argument} left." : $"No player {argument}."); StandInPlayer.Frame(); break;
            case "level":
                bool moved = argument.ToLowerInvariant() switch
                {
                    "shop" => GameStandIn.GoToShop(),
                    "lobby" => GameStandIn.GoToLobby(),
                    _ => GameStandIn.GoToLevel(argument),
                };
                Console.WriteLine(moved ? $"Level: {RunManager.instance.levelCurrent.name}" : $"Could not move to {argument}.");
                break;
            case "state": Console.Write(GameStandIn.Describe()); break;
            case "event": host.Event(argument); break;
            case "sent": Console.Write(host.Sent()); break;
            case "say":
                string[] said = argument.Split(' ', 2);
                host.Say(said[0], said.Length > 1 ? said[1] : string.Empty);
                break;
            case "quit": return;
            case "help":
                Console.WriteLine("frames N | key K | key LeftControl+K | hold K | release K | show | click N | set N VALUE | join NAME [slow] | leave NAME | level NAME|shop|lobby | state | event NAME CODE VALUE... | sent | say NAME TEXT | quit");
                break;
            default: Console.WriteLine($"Unknown command {words[0]}; type help."); break;
        }
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException)
    {
        Console.WriteLine(ex.Message);
    }
}
