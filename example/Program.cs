// The start: starts the engine, the game and the plugin through the stand-ins, then reads commands
// from standard input, one a line (see README), and at the end of input destroys the plugin and exits.
using System;
using System.Globalization;
using System.Linq;
using RoomTools.Example;
using UnityEngine;

Debug.EchoToConsole = false;
// Only an exact, case-sensitive first argument "guest" starts the local player as a guest. Then
// Host.Start hosts no room, and the player joins one that Host.RemoteHost hosts. Any other
// argument, or none, hosts a room.
bool guest = args.Length > 0 && args[0] == "guest";
using Host host = Host.Start(hostRoom: !guest, logToConsole: true);
if (guest) GameStandIn.JoinRoom("Their room", Host.RemoteHost);
Console.WriteLine(guest
    ? $"RoomTools example: the plugin is loaded and the local player is a guest in a room that {Host.RemoteHost} hosts. Type help for the commands."
    : "RoomTools example: the plugin is loaded and the local player hosts a room. Type help for the commands.");
string line;
// ReadLine gives null at end of input, so a piped script ends the run just as quit does.
while ((line = Console.ReadLine()) != null)
{
    // The line splits into at most two parts: the command and the rest of the line. Arguments keep
    // their inner spaces, so "type hello world" gives "type" and "hello world".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped, so command scripts can carry comments.
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
    try
    {
        // Only the command word is lowercased; arguments keep their case.
        switch (words[0].ToLowerInvariant())
        {
            // An empty or non-numeric argument makes int.Parse throw FormatException, which the
            // catch below reports.
            case "frames": host.Frames(int.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "key": host.Key(argument); break;
            case "hold": host.Hold(argument); break;
            case "release": host.Release(argument); break;
            case "show": Console.Write(host.Show()); break;
            case "click":
                foreach (string url in host.Click(int.Parse(argument, CultureInfo.InvariantCulture))) Console.WriteLine($"Opened {url}");
                break;
            case "drag":
                // Numbers demands exactly three values: element number, dx, dy. The cast truncates
                // the first, so "drag 2.7 10 0" drags element 2.
                float[] drag = Numbers(argument, 3);
                host.Drag((int)drag[0], drag[1], drag[2]);
                break;
            case "mouse":
                float[] move = Numbers(argument, 2);
                host.Mouse(move[0], move[1]);
                break;
            case "menu": host.Menu(argument); break;
            case "type": host.Type(argument); break;
            case "set":
                // The first word is the element number; the rest, which may be empty or hold
                // spaces, is the value.
                string[] parts = argument.Split(' ', 2);
                host.Set(int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? parts[1] : string.Empty);
                break;
            case "join":
                // A trailing " slow" (5 characters) is cut off, so "join Bob slow" passes name
                // "Bob" and false to AddRemotePlayer. A null player is reported as a closed or
                // full room.
                bool slow = argument.EndsWith(" slow", StringComparison.OrdinalIgnoreCase);
                string name = slow ? argument.Substring(0, argument.Length - 5).Trim() : argument;
                Console.WriteLine(GameStandIn.AddRemotePlayer(name, !slow) is { } player ? $"{player.NickName} joined." : "The room is closed or full.");
                // Each command that changes the game runs one frame afterwards, so the plugin's
                // Update sees the change before the next command.
                StandInPlayer.Frame();
                break;
            case "leave": Console.WriteLine(GameStandIn.RemoveRemotePlayer(argument) ? $"{argument} left." : $"No player {argument}."); StandInPlayer.Frame(); break;
            case "level":
                // "shop" and "lobby" match in any case; any other name goes to GoToLevel as typed.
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
            case "use": Console.WriteLine(GameStandIn.UseItem(argument) is { } on ? $"{argument} switched {(on ? "on" : "off")}." : $"No item {argument}."); StandInPlayer.Frame(); break;
            case "hurt":
                // The amount is taken after the last space, so enemy names may hold spaces: "hurt
                // Big Head 25" hurts "Big Head" by 25. With no space, cut is -1 and the whole
                // argument is both name and amount.
                int cut = argument.LastIndexOf(' ');
                string enemy = cut < 0 ? argument : argument.Substring(0, cut);
                Console.WriteLine(GameStandIn.HurtEnemy(enemy, int.Parse(argument.Substring(cut + 1), CultureInfo.InvariantCulture)) ? $"{enemy} was hurt." : $"No enemy {enemy} here.");
                StandInPlayer.Frame();
                break;
            case "equip":
                string[] gear = argument.Split(' ', 2);
                // The name is the first word and the item is the rest. With one word only, &&
                // skips Equip and the message says "that".
                Console.WriteLine(gear.Length == 2 && GameStandIn.Equip(gear[0], gear[1]) ? $"{gear[0]} equipped {gear[1]}." : $"{gear[0]} cannot equip {(gear.Length == 2 ? gear[1] : "that")}.");
                StandInPlayer.Frame();
                break;
            case "seat":
                string[] seat = argument.Split(' ', 2);
                Console.WriteLine(seat.Length == 2 && GameStandIn.Seat(seat[0], seat[1]) ? $"{seat[0]} drives {seat[1]}." : $"{seat[0]} cannot drive {(seat.Length == 2 ? seat[1] : "that")}.");
                StandInPlayer.Frame();
                break;
            case "cart": Console.WriteLine(GameStandIn.PutInCart(argument) ? $"{argument} is in the cart." : $"No cart or no {argument} here."); StandInPlayer.Frame(); break;
            case "tip": Console.WriteLine(GameStandIn.Tip(argument) ? $"{argument} tipped over." : $"No vehicle {argument}."); StandInPlayer.Frame(); break;
            // Returning from the top-level code ends the program, and the using declaration
            // disposes the host first.
            case "quit": return;
            case "help":
                Console.WriteLine("frames N | key K | key LeftControl+K | hold K | release K | mouse DX DY | show | click N | set N VALUE | drag N DX DY | menu CAPTION | type TEXT"
                    + " | join NAME [slow] | leave NAME | level NAME|shop|lobby | use NAME | hurt NAME AMOUNT | equip NAME ITEM | seat NAME VEHICLE | cart ITEM | tip NAME | state"
                    + " | event NAME CODE VALUE... | sent | say NAME TEXT | quit");
                break;
            default: Console.WriteLine($"Unknown command {words[0]}; type help."); break;
        }
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException)
    {
        // Only ArgumentException (with its subclasses) and FormatException are printed before the
        // loop continues. Others, such as the OverflowException int.Parse throws for huge numbers,
        // end the program.
        Console.WriteLine(ex.Message);
    }
}

/// <summary>The command's numbers, exactly count of them.</summary>
static float[] Numbers(string text, int count)
{
    // Invariant culture makes "." the decimal point whatever the machine's locale. A non-number
    // throws FormatException; a wrong count throws ArgumentException, and the loop catches both.
    float[] numbers = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => float.Parse(word, CultureInfo.InvariantCulture)).ToArray();
    return numbers.Length == count ? numbers : throw new ArgumentException($"Give {count} numbers.");
}
