// The host's part around the plugin, for the example and the tests: what BepInEx's chainloader does
// (config folder, a console log listener, a manager object with the plugins added, so their Awake
// runs), what the Unity player does (frames, keys) and the game's part (boot, a room hosted by the
// local player or joined as a guest, remote players joining and leaving and what their RoomTools sends,
// level changes), through the stand-ins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Example;

public sealed class Host : IDisposable
{
    private Host(string root) => Root = root;

    /// <summary>The folder holding this run's BepInEx folder and the game's data.</summary>
    public string Root { get; }

    /// <summary>The chainloader's manager object, which holds the plugins.</summary>
    public GameObject Manager { get; private set; }

    public RoomToolsPlugin Plugin { get; private set; }

    public UiScreen Screen { get; } = new UiScreen();

    /// <summary>Every message the plugins logged, as the BepInEx console shows them.</summary>
    public List<(LogLevel Level, string Source, string Message)> Log { get; } = new();

    /// <summary>
    /// Starts a fresh engine and game with the plugin loaded, as the game's executable and BepInEx
    /// do; with hostRoom the local player then hosts a room and waits in its lobby.
    /// </summary>
    public static Host Start(string root = null, bool hostRoom = true, bool logToConsole = false)
    {
        root ??= Path.Combine(Path.GetTempPath(), "roomtools-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Environment.SetEnvironmentVariable(Paths.RootVariable, Path.Combine(root, "BepInEx"));
        Environment.SetEnvironmentVariable(StandInApplication.PersistentDataVariable, Path.Combine(root, "GameData"));
        GameStandIn.Reset();
        // A new game process starts with no AppDomain data, where the plugin keeps its room activity.
        AppDomain.CurrentDomain.SetData("alnoren.roomtools.activity", null);
        // Nor the plugin's static record of the frame its window last closed, which the fresh clock could meet again.
        RoomTools.Game.NativeMenu.LastCloseFrame = -1;
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        if (logToConsole && !BepInEx.Logging.Logger.Listeners.OfType<ConsoleLogListener>().Any())
            BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        var host = new Host(root);
        BepInEx.Logging.Logger.Listeners.RemoveAll(listener => listener is Recorder);
        BepInEx.Logging.Logger.Listeners.Add(new Recorder(host.Log));
        host.Manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(host.Manager);
        host.Manager.AddComponent<ExamplePlugin>();
        host.Plugin = host.Manager.AddComponent<RoomToolsPlugin>();
        GameStandIn.Boot();
        if (hostRoom) GameStandIn.HostRoom("RoomTools room");
        StandInPlayer.Frame();
        return host;
    }

    /// <summary>The remote player who hosts the room the example joins as a guest.</summary>
    public const string RemoteHost = "Owner";

    private int sentSeen;

    /// <summary>"NAME CODE VALUE...": the remote player NAME raises Photon event CODE with these values
    /// (see Value), as that player's RoomTools does.</summary>
    public void Event(string spec)
    {
        string[] words = Regex.Matches(spec, "\"[^\"]*\"|\\S+").Select(match => match.Value).ToArray();
        if (words.Length < 2) throw new ArgumentException("event NAME CODE VALUE...");
        PhotonStandIn.ReceiveEvent(Remote(words[0]), byte.Parse(words[1], CultureInfo.InvariantCulture), words.Skip(2).Select(Value).ToArray());
        StandInPlayer.Frame();
    }

    /// <summary>The remote player NAME types text into the truck screen's chat, as the game sends it.</summary>
    public void Say(string name, string text)
    {
        Player sender = Remote(name);
        if (!TruckScreenText.instance) throw new ArgumentException("No truck screen here.");
        PhotonStandIn.ReceiveRpc(sender, TruckScreenText.instance.photonView.ViewID, "ChatMessageSendRPC", text);
        StandInPlayer.Frame();
    }

    private static Player Remote(string name) =>
        GameStandIn.FindPlayer(name) is { IsLocal: false } player ? player : throw new ArgumentException($"No remote player {name}.");

    /// <summary>One value: true/false, 2b a byte, 7 an int, 1.5f a float, [3,4] an int array, [true,false] a bool
    /// array, ["a","b"] (or any other list) a string array, "two words" or any other word a string.</summary>
    public static object Value(string word)
    {
        if (word is "true" or "false") return word == "true";
        if (word.Length > 1 && word.StartsWith('"') && word.EndsWith('"')) return word[1..^1];
        if (word.StartsWith('[') && word.EndsWith(']'))
        {
            string[] items = word[1..^1].Split(',', StringSplitOptions.RemoveEmptyEntries);
            object[] values = items.Select(Value).ToArray();
            if (values.All(value => value is int)) return values.Cast<int>().ToArray();
            if (values.All(value => value is bool)) return values.Cast<bool>().ToArray();
            return values.Zip(items, (value, item) => value as string ?? item).ToArray();
        }
        if (word.EndsWith('b') && byte.TryParse(word[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out byte small)) return small;
        if (word.EndsWith('f') && float.TryParse(word[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float real)) return real;
        return int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number) ? number : word;
    }

    /// <summary>What the local client sent to remote players since the last call, one message a line: to whom,
    /// and the event code or the RPC's view and method, then the values.</summary>
    public string Sent()
    {
        IReadOnlyList<PhotonStandIn.Message> outbox = PhotonStandIn.Outbox;
        if (sentSeen > outbox.Count) sentSeen = 0;
        var text = new StringBuilder();
        for (; sentSeen < outbox.Count; sentSeen++)
        {
            PhotonStandIn.Message message = outbox[sentSeen];
            // A joiner is also handed the room's cache, other players' messages with the local client's.
            if (message.Sender != PhotonNetwork.LocalPlayer.ActorNumber) continue;
            text.Append("to ").Append(string.Join(",", message.TargetActors.Select(actor => $"{PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "actor"} {actor}")));
            text.Append(message.Rpc != null ? $": view {message.ViewID} RPC {message.Rpc}" : $": event {message.Code}");
            foreach (object value in message.Content as object[] ?? (message.Content != null ? new[] { message.Content } : Array.Empty<object>())) text.Append(' ').Append(Written(value));
            text.AppendLine();
        }
        return text.ToString();
    }

    /// <summary>A value as Value reads it; other arrays and tables in brackets and braces.</summary>
    private static string Written(object value) => value switch
    {
        null => "null",
        bool flag => flag ? "true" : "false",
        byte small => small.ToString(CultureInfo.InvariantCulture) + "b",
        float real => real.ToString("R", CultureInfo.InvariantCulture) + "f",
        string word => word.Length > 0 && !word.Contains(' ') && Value(word) is string ? word : $"\"{word}\"",
        IDictionary table => "{" + string.Join(",", table.Keys.Cast<object>().Select(key => Written(key) + "=" + Written(table[key]))) + "}",
        IEnumerable items => "[" + string.Join(",", items.Cast<object>().Select(Written)) + "]",
        IFormattable other => other.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    public void Frames(int count) => StandInPlayer.Frames(count);

    /// <summary>Presses a key (optionally with held modifiers, "LeftControl+K") for one frame.</summary>
    public void Key(string spec)
    {
        KeyCode[] keys = spec.Split('+').Select(ParseKey).ToArray();
        foreach (KeyCode modifier in keys.Take(keys.Length - 1)) StandInInput.Hold(modifier);
        StandInInput.Press(keys[keys.Length - 1]);
        StandInPlayer.Frame();
        foreach (KeyCode modifier in keys.Take(keys.Length - 1)) StandInInput.Release(modifier);
        StandInPlayer.Frame();
    }

    public void Hold(string key)
    {
        StandInInput.Hold(ParseKey(key));
        StandInPlayer.Frame();
    }

    public void Release(string key)
    {
        StandInInput.Release(ParseKey(key));
        StandInPlayer.Frame();
    }

    public static KeyCode ParseKey(string name) =>
        Enum.TryParse(name.Trim(), true, out KeyCode key) ? key : throw new ArgumentException($"Unknown key {name}.");

    public string Show() => Screen.Show();

    /// <summary>Clicks element N of the last Show; returns the links the click opened.</summary>
    public string[] Click(int number)
    {
        int opened = StandInApplication.OpenedUrls.Count;
        UiScreen.Click(Screen.Element(number));
        StandInPlayer.Frame();
        return StandInApplication.OpenedUrls.Skip(opened).ToArray();
    }

    /// <summary>Drags element N of the last Show by dx, dy pixels.</summary>
    public void Drag(int number, float dx, float dy)
    {
        UiScreen.Drag(Screen.Element(number), new Vector2(dx, dy));
        StandInPlayer.Frame();
    }

    /// <summary>Moves the mouse by dx, dy pixels over one frame.</summary>
    public void Mouse(float dx, float dy)
    {
        StandInInput.MousePosition += new Vector3(dx, dy, 0f);
        StandInPlayer.Frame();
    }

    public void Set(int number, string value)
    {
        UiScreen.Set(Screen.Element(number), value);
        StandInPlayer.Frame();
    }

    /// <summary>Clicks a button (or a save's row) of the game's own menu page by its caption: the mouse goes just
    /// inside its lower left corner and the left button is pressed.</summary>
    public void Menu(string caption)
    {
        MenuPage page = MenuManager.instance ? MenuManager.instance.CurrentPage : null;
        Component target = !page ? null : page.GetComponentsInChildren<MenuButton>().FirstOrDefault(button => Same(button.buttonText, caption))
            ?? (Component)page.GetComponentsInChildren<MenuElementSaveFile>().FirstOrDefault(save => Same(save.saveFileName, caption) || Same(save.saveFileTeamName, caption));
        if (!target) throw new ArgumentException($"No menu button {caption}; show lists them.");
        StandInInput.MousePosition = SemiFunc.UIGetRectTransformPositionOnScreen((RectTransform)target.transform) + Vector2.one;
        Key("Mouse0");
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Types text on the keyboard, in one frame.</summary>
    public void Type(string text)
    {
        StandInInput.Type(text);
        StandInPlayer.Frame();
    }

    /// <summary>Destroys the plugin's object, as quitting the game does: OnDestroy runs.</summary>
    public void Dispose()
    {
        if (Manager) UnityEngine.Object.DestroyImmediate(Manager);
        Manager = null;
    }
}

/// <summary>Keeps what the plugins log for the host.</summary>
internal sealed class Recorder(List<(LogLevel Level, string Source, string Message)> log) : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs) => log.Add((eventArgs.Level, eventArgs.Source?.SourceName, eventArgs.Data?.ToString()));

    public void Dispose() { }
}

/// <summary>A second plugin beside RoomTools, as another mod would be, with one setting of each kind the mod manager edits.</summary>
[BepInPlugin("example.otherplugin", "Other Plugin", "1.2.0")]
public sealed class ExamplePlugin : BaseUnityPlugin
{
    public enum Mode { Quiet, Normal, Loud }

    private void Awake()
    {
        Config.Bind("General", "Enabled", true, "Turns the plugin on.");
        Config.Bind("General", "Mode", Mode.Normal, "How loud it is.");
        Config.Bind("General", "Greeting", "Hello", "Text it shows.");
        Config.Bind("Numbers", "Count", 3, new BepInEx.Configuration.ConfigDescription("How many.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 10)));
        Config.Bind("Numbers", "Speed", 1.5f, "How fast.");
        Config.Bind("Numbers", "Ratio", 0.25, "A ratio.");
    }
}
