/*
 * Stands up Fan Control and a level for one test and gives tests simple calls for keys, clicks,
 * drags, wind, touches and waiting, each followed by running Frames. It reads results from the
 * config file and from the controls Frames last drew. Tests run one at a time because they share
 * the config file, the cursor, Frames and other static state.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VelteVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads Fan Control and the level as the example does; Dispose destroys them, which unpatches.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// All sessions share this one file, so tests see each other's saved config.
    /// </summary>
    public const string ConfigPath = "BepInEx/config/Zaldaren.Dev.VelteVan.cfg";
    private readonly GameObject manager = new GameObject("BepInEx_Manager");
    public readonly Level Level;

    /// <summary>
    /// A null config keeps what the last session saved; any other text replaces the file.
    /// </summary>
    public Session(string config = "")
    {
        Directory.CreateDirectory("BepInEx/config");
        if (config != null) File.WriteAllText(ConfigPath, config);
        manager.AddComponent<FanControl>();
        Level = Level.Load();
        // Frames runs here so the plugin and level have started and drawn before a test checks
        // anything.
        Frames.Run();
    }

    public string Config => File.ReadAllText(ConfigPath);
    /// <summary>
    /// Returns null while the menu is closed, since the panel is the only control of kind Window.
    /// </summary>
    public DrawnControl Panel => Frames.Drawn.SingleOrDefault(control => control.Kind == "Window");
    public PhysGrabObject TumbleBody => Level.Tumble.physGrabObject;

    public bool Shows(string text) => Frames.Drawn.Any(control => control.Text == text);
    public DrawnControl Control(string text) => Frames.Drawn.Single(control => control.Text == text);

    public void Press(KeyCode key)
    {
        Frames.Press(key);
        Frames.Run();
    }

    public void Click(string text) => Click(Control(text).Rect, 0.5f);

    /// <summary>
    /// Clicks the nth slider at that fraction of its width.
    /// </summary>
    public void ClickSlider(int index, float fraction) => Click(Frames.Drawn.Where(control => control.Kind == "Slider").ElementAt(index).Rect, fraction);

    public void Drag(float x, float y, float dx, float dy)
    {
        Frames.Drag(x, y, dx, dy);
        Frames.Run();
    }

    /// <summary>
    /// By default the wind comes from the fan's own hurt collider; any other collider stands for
    /// another trap.
    /// </summary>
    public void Wind(Component target, HurtCollider source = null)
    {
        (source ?? Level.FanWind).SendMessage("OnTriggerStay", target.GetComponent<Collider>());
        Frames.Run();
    }

    public void Touch()
    {
        Level.FanDetector.SendMessage("OnCollisionStay", new Collision(Level.PlayerCollision.GetComponent<Collider>()));
        Frames.Run();
    }

    public void Wait(float seconds)
    {
        // Runs frames until their steps add up to at least the given time, so the waited time is
        // rounded up to whole frames.
        for (float t = 0f; t < seconds; t += Frames.Step) Frames.Run();
    }

    public void Unload() => UnityEngine.Object.Destroy(manager);

    public void Dispose()
    {
        // Resets the held key, the focus and the guest flag so static state from one test does not
        // leak into the next.
        Unload();
        foreach (Component spawned in new Component[] { Level.Fan, Level.OtherTrap, Level.Player, Level.PlayerCollision, Level.Tumble, Level.Item })
            UnityEngine.Object.Destroy(spawned.gameObject);
        Frames.Release(KeyCode.LeftAlt);
        Application.isFocused = true;
        SemiFunc.LobbyGuest = false;
    }

    private static void Click(Rect rect, float fraction)
    {
        // Clicks at the given fraction of the width, at half the height.
        Frames.Click(rect.x + rect.width * fraction, rect.y + rect.height / 2f);
        Frames.Run();
    }
}
