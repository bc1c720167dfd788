/*
 * The start: does the host's part for Fan Control. It loads the plug-in as BepInEx does, loads the game
 * stand-in's level, then runs frames from the commands typed on standard input, one a line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using VelteVan;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
GameObject manager = new GameObject("BepInEx_Manager");
FanControl plugin = manager.AddComponent<FanControl>();
Level level = Level.Load();
Frames.Run();
Console.WriteLine("Commands: press|hold|release KEY, click X Y, drag X Y DX DY, wait SECONDS, screen, focus on|off, guest on|off,");
Console.WriteLine("  wind player|item|tumbling|other, touch, fan, cursor, config, quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        Console.WriteLine(Run(words));
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Console.WriteLine("could not read: " + line);
    }
}
UnityEngine.Object.Destroy(manager);
Console.WriteLine("Fan Control unloaded; " + CursorState());

string Run(string[] words)
{
    switch (words.FirstOrDefault())
    {
        case null: return "";
        case "press": Frames.Press(Key(words[1])); return Frame();
        case "hold": Frames.Hold(Key(words[1])); return Frame();
        case "release": Frames.Release(Key(words[1])); return Frame();
        case "click": Frames.Click(Number(words[1]), Number(words[2])); return Frame();
        case "drag": Frames.Drag(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4])); return Frame();
        case "wait":
            for (int frames = (int)Math.Round(Number(words[1]) / Frames.Step); frames > 1; frames--) Frames.Run();
            return Frame();
        case "focus": Application.isFocused = On(words[1]); return Frame();
        case "guest": SemiFunc.LobbyGuest = On(words[1]); return Frame();
        case "screen": return string.Join(Environment.NewLine, Frames.Drawn.Select(Describe));
        case "wind": return Wind(words[1]);
        case "touch": return Touch();
        case "fan": Frames.Run(); return "blade speed " + level.Fan.BladeSpeed;
        case "cursor": return CursorState();
        case "config": return File.ReadAllText(plugin.Config.ConfigFilePath);
        default: return "unknown command: " + string.Join(' ', words);
    }
}

string Frame()
{
    Frames.Run();
    DrawnControl panel = Frames.Drawn.FirstOrDefault(control => control.Kind == "Window");
    return (panel == null ? "panel closed" : $"panel open at {panel.Rect.x},{panel.Rect.y}") + "; " + CursorState();
}

string CursorState() => "cursor " + Cursor.lockState + (Cursor.visible ? ", visible" : ", hidden");

string Describe(DrawnControl c) => $"{c.Kind} {(string.IsNullOrEmpty(c.Text) ? "" : "\"" + c.Text + "\" ")}{(c.Value == null ? "" : c.Value + " ")}"
    + $"at {c.Rect.x},{c.Rect.y} {c.Rect.width}x{c.Rect.height}{(c.Enabled ? "" : " (disabled)")}";

// The fan's hurt collider, or for "other" the other trap's, acts on the target for a frame.
string Wind(string target)
{
    Component hit = target switch
    {
        "player" or "other" => level.Player,
        "item" => level.Item,
        "tumbling" => level.Tumble.physGrabObject,
        _ => throw new ArgumentException(target)
    };
    HurtCollider source = target == "other" ? level.OtherTrap : level.FanWind;
    PhysGrabObject body = level.Tumble.physGrabObject;
    Vector3 player = level.Player.velocity, tumbling = body.velocity, item = level.Item.velocity;
    source.SendMessage("OnTriggerStay", hit.GetComponent<Collider>());
    Frames.Run();
    return $"pushed: player {(level.Player.velocity - player).magnitude:0.##}, tumble body {(body.velocity - tumbling).magnitude:0.##}, "
        + $"item {(level.Item.velocity - item).magnitude:0.##}";
}

// The player's collision touches the fan's body; a launch comes on the frame that the tumble begins.
string Touch()
{
    PlayerTumble tumble = level.Tumble;
    Vector3 before = tumble.physGrabObject.velocity;
    level.FanDetector.SendMessage("OnCollisionStay", new Collision(level.PlayerCollision.GetComponent<Collider>()));
    Frames.Run();
    Vector3 launch = tumble.physGrabObject.velocity - before;
    string state = tumble.isTumbling ? "tumbling" : "not tumbling";
    return launch.sqrMagnitude == 0f ? state + ", no launch"
        : $"{state}, launched {launch}, length {launch.magnitude:0.##}, held {tumble.overrideTime} s, impact damage {tumble.impactHurtDamage}";
}

KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
bool On(string word) => word == "on" || (word == "off" ? false : throw new ArgumentException(word));
