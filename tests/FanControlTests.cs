/*
 * Drives Fan Control through Session, which loads the plugin and a level, feeds it fake keys,
 * clicks, drags and frames, and exposes what was drawn and the saved config text. Tests assert on
 * the drawn controls, the cursor state, the config lines and the speeds that fans give blades,
 * players and items. The first group covers each user-facing job and the second the rules those
 * jobs rest on. Each test owns its Session in a using block, so Dispose unloads the plugin and
 * resets the shared input, focus and guest state before the next test.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class FanControlTests
{
    /// <summary>
    /// The trimmed config lines a fresh start writes, in file order; Values turns any config text
    /// into this same shape.
    /// </summary>
    private static readonly string[] Defaults =
    {
        "MenuKey = F8", "CursorKey = LeftAlt", "Enabled = True", "SuperFan = False",
        "BladeSpeed = 1", "PushPower = 1", "PushItems = True", "PushPlayers = True"
    };

    /// <summary>
    /// Keeping only lines that contain " = " drops section headers and blank lines.
    /// </summary>
    private static string[] Values(string config) => config.Split('\n').Where(line => line.Contains(" = ")).Select(line => line.Trim()).ToArray();
    /// <summary>
    /// Harmony's field accessor reads the private fanBladeMaxSpeed, so a test sees the value the
    /// fan holds outside its update.
    /// </summary>
    private static float MaxSpeed(FanTrap fan) => AccessTools.FieldRefAccess<FanTrap, float>("fanBladeMaxSpeed")(fan);

    private static void AssertCursor(CursorLockMode lockState, bool visible)
    {
        Assert.Equal(lockState, Cursor.lockState);
        Assert.Equal(visible, Cursor.visible);
    }

    // The jobs, one test each.

    [Fact]
    public void StartWritesTheDefaultsAndALaterStartReadsWhatWasSaved()
    {
        // With no file, the first Session must write every default; the second Session passes null
        // so it reads what the first saved.
        File.Delete(Session.ConfigPath);
        TextWriter output = Console.Out;
        var log = new StringWriter();
        // Console output is captured only while the first Session starts, which is when the ready
        // message naming the menu key must appear.
        Console.SetOut(log);
        using (var first = new Session(null))
        {
            Console.SetOut(output);
            Assert.Contains("Fan Control ready. Menu key: F8", log.ToString());
            Assert.Equal(Defaults, Values(first.Config));
            // Open, switch Super on with the Off button, then close to save; the second Session
            // reads SuperFan back, and 80 is the Super blade speed.
            first.Press(KeyCode.F8);
            first.Click("Off");
            first.Press(KeyCode.F8);
        }
        using var second = new Session(null);
        Assert.Equal(80f, second.Level.Fan.BladeSpeed);
    }

    [Fact]
    public void TheMenuKeyTheOpenTabAndTheCloseButtonOpenAndCloseTheMenu()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        Assert.NotNull(session.Panel);
        session.Press(KeyCode.F8);
        Assert.Null(session.Panel);
        // While the menu is closed, the Open tab sits at 1820, 84 px wide; clicking it opens the
        // panel at its default 32, 84, sized 416 by 350.
        Assert.Equal(new Rect(1820f, 523f, 88f, 34f), session.Control("Open").Rect);
        session.Click("Open");
        Assert.Equal(new Rect(32f, 84f, 416f, 350f), session.Panel.Rect);
        session.Click("Push items");
        // Closing with × saves, as the toggled PushItems line shows.
        session.Click("×");
        Assert.Null(session.Panel);
        Assert.Contains("PushItems = False", session.Config);
    }

    [Fact]
    public void TheCursorIsFreedWhileTheMenuIsOpenOrTheCursorKeyIsHeld()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        AssertCursor(CursorLockMode.None, true);
        session.Press(KeyCode.F8);
        AssertCursor(CursorLockMode.Locked, false);
        // Holding the cursor key frees the cursor only while it is held; one frame runs after each
        // change.
        Frames.Hold(KeyCode.LeftAlt);
        Frames.Run();
        AssertCursor(CursorLockMode.None, true);
        Frames.Release(KeyCode.LeftAlt);
        Frames.Run();
        AssertCursor(CursorLockMode.Locked, false);
    }

    [Fact]
    public void ThePanelsControlsChangeTheSettingsAndClosingSavesThem()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        // Slider 0 at three quarters gives BladeSpeed 15.0625 and slider 1 at half gives PushPower
        // 10, as the saved lines below confirm.
        session.ClickSlider(0, 0.75f);
        session.ClickSlider(1, 0.5f);
        session.Click("Push items");
        session.Click("Push players");
        session.Click("Off");
        // With Super on, the sliders give way to labels for the two preset multipliers, 8 and 100;
        // the 8 matches the Super speed of 80 over the base 10.
        Assert.Equal(new[] { "8", "100" }, Frames.Drawn.Where(control => control.Kind == "Label" && control.Text.EndsWith("×")).Select(control => control.Text.TrimEnd('×')));
        // Turning controls off disables the On button, and nothing is written to the file until
        // the menu closes.
        session.Click("Controls enabled");
        Assert.False(session.Control("On").Enabled);
        Assert.Contains("SuperFan = False", session.Config);
        session.Press(KeyCode.F8);
        // Skip(2) passes over MenuKey and CursorKey, the two lines these clicks leave alone.
        Assert.Equal(new[] { "Enabled = False", "SuperFan = True", "BladeSpeed = 15.0625", "PushPower = 10", "PushItems = False", "PushPlayers = False" },
            Values(session.Config).Skip(2));
        session.Press(KeyCode.F8);
        // Reset restores every default, checked once closing has written the file.
        session.Click("Reset settings");
        session.Press(KeyCode.F8);
        Assert.Equal(Defaults, Values(session.Config));
    }

    [Fact]
    public void TheMenuKeyCanBeRebound()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        // Clicking the key button waits for the next key, which becomes the menu key and is saved
        // at once while the panel stays open.
        session.Click("Toggle key: F8");
        session.Press(KeyCode.F9);
        Assert.Contains("MenuKey = F9", session.Config);
        Assert.NotNull(session.Panel);
        // After the rebind, F8 does nothing and only F9 closes the panel.
        session.Press(KeyCode.F8);
        Assert.NotNull(session.Panel);
        session.Press(KeyCode.F9);
        Assert.Null(session.Panel);
    }

    [Fact]
    public void DraggingTheHeaderMovesThePanelAndItStaysOnScreen()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        // Grabbing the header at 100, 100 and moving 200, 50 shifts the panel from 32, 84 to 232,
        // 134.
        session.Drag(100f, 100f, 200f, 50f);
        Assert.Equal((232f, 134f), (session.Panel.Rect.x, session.Panel.Rect.y));
        // This drag starts inside the panel but far below its header, so the panel does not move.
        session.Drag(300f, 400f, 100f, 100f);
        Assert.Equal((232f, 134f), (session.Panel.Rect.x, session.Panel.Rect.y));
        // A huge drag is clamped: 1504 + 416 = 1920 and 730 + 350 = 1080, so the panel's right and
        // bottom edges stop at those limits.
        session.Drag(300f, 150f, 5000f, 5000f);
        Assert.Equal((1504f, 730f), (session.Panel.Rect.x, session.Panel.Rect.y));
    }

    [Fact]
    public void BladeSpeedMultipliesTheFanOnlyForItsUpdate()
    {
        using var session = new Session("[Fan]\nBladeSpeed = 3");
        // Base speed 10 times 3 gives 30 while the fan updates, yet the field reads 10 again
        // afterwards.
        Assert.Equal(30f, session.Level.Fan.BladeSpeed);
        Assert.Equal(10f, MaxSpeed(session.Level.Fan));
    }

    [Fact]
    public void PushPowerScalesAStandingPlayersHitAndTumble()
    {
        using var session = new Session("[Fan]\nPushPower = 2");
        session.Wind(session.Level.Player);
        // Hit force 10 and tumble force 5 are doubled to 20 and 10, and the collider's own fields
        // read 10 and 5 again afterwards.
        Assert.Equal(20f, session.Level.Player.velocity.magnitude, 3);
        Assert.Equal(10f, session.TumbleBody.velocity.magnitude, 3);
        Assert.Equal((10f, 5f), (session.Level.FanWind.playerHitForce, session.Level.FanWind.playerTumbleForce));
    }

    [Fact]
    public void PushPowerScalesTheItemsPush()
    {
        using var session = new Session("[Fan]\nPushPower = 2");
        session.Wind(session.Level.Item);
        // The item push doubles from its base 8 to 16.
        Assert.Equal(16f, session.Level.Item.velocity.magnitude, 3);
    }

    [Fact]
    public void ASuperTouchTumblesThePlayerAndLaunchesItOnce()
    {
        using var session = new Session("[Fan]\nSuperFan = True");
        session.Touch();
        Assert.True(session.Level.Tumble.isTumbling);
        // A Super touch makes the player tumble for 3 seconds with 60 impact damage and launches
        // it at 250, up and along positive x.
        Assert.Equal((3f, 60), (session.Level.Tumble.overrideTime, session.Level.Tumble.impactHurtDamage));
        Vector3 launch = session.TumbleBody.velocity;
        Assert.Equal(250f, launch.magnitude, 3);
        Assert.True(launch.x > 0f && launch.y > 0f);
        // A second of frames leaves the launch velocity unchanged, so the launch is applied once
        // and not on every frame.
        session.Wait(1f);
        Assert.Equal(launch, session.TumbleBody.velocity);
    }

    [Fact]
    public void ALobbyGuestScalesNothingAndSeesTheGuestNotice()
    {
        using var session = new Session("[Fan]\nBladeSpeed = 3\nPushPower = 2");
        // LobbyGuest is set after loading, yet the blades stay at base 10 and the item push at
        // base 8, and the guest panel is 185 high instead of 350.
        SemiFunc.LobbyGuest = true;
        session.Wind(session.Level.Item);
        Assert.Equal(10f, session.Level.Fan.BladeSpeed);
        Assert.Equal(8f, session.Level.Item.velocity.magnitude, 3);
        session.Press(KeyCode.F8);
        Assert.True(session.Shows("Lobby guest"));
        Assert.Equal(185f, session.Panel.Rect.height);
    }

    [Fact]
    public void UnloadingRestoresTheFansSavesAndHandsTheCursorBack()
    {
        using var session = new Session("[Fan]\nBladeSpeed = 3\nPushPower = 2");
        session.Press(KeyCode.F8);
        session.Click("Push players");
        // Unloading locks and hides the cursor again, saves the pending toggle and leaves fans at
        // their base 10 and 8.
        session.Unload();
        AssertCursor(CursorLockMode.Locked, false);
        Assert.Contains("PushPlayers = False", session.Config);
        session.Wind(session.Level.Item);
        Assert.Equal(10f, session.Level.Fan.BladeSpeed);
        Assert.Equal(8f, session.Level.Item.velocity.magnitude, 3);
    }

    // The rules that the jobs rest on.

    [Fact]
    public void ValuesOutOfRangeAreClamped()
    {
        // BladeSpeed 50 is clamped to the maximum of 20, and PushPower -1 to the minimum of 0; the
        // clamped values are written back.
        using var session = new Session("[Fan]\nBladeSpeed = 50\nPushPower = -1");
        Assert.Contains("BladeSpeed = 20", session.Config);
        Assert.Contains("PushPower = 0", session.Config);
    }

    [Fact]
    public void MenuKeyNoneTurnsTheHotkeyOffButTheOpenTabStillWorks()
    {
        using var session = new Session("[Controls]\nMenuKey = None");
        session.Press(KeyCode.F8);
        Assert.Null(session.Panel);
        session.Click("Open");
        Assert.NotNull(session.Panel);
        // Without a hotkey, no hint ending in "to close" is drawn.
        Assert.DoesNotContain(Frames.Drawn, control => control.Text?.EndsWith("to close") == true);
    }

    [Fact]
    public void TheCursorIsNotFreedWithoutFocus()
    {
        using var session = new Session();
        // Without focus, neither the held cursor key nor the open menu frees the cursor.
        Application.isFocused = false;
        Frames.Hold(KeyCode.LeftAlt);
        session.Press(KeyCode.F8);
        AssertCursor(CursorLockMode.Locked, false);
    }

    [Fact]
    public void SuperKeepsTheSavedSliderValuesUnderItsPreset()
    {
        using var session = new Session("[Fan]\nBladeSpeed = 3");
        session.Press(KeyCode.F8);
        session.Click("Off");
        // While Super is on, no slider is drawn, and the saved BladeSpeed stays 3 while the fan
        // runs at 80.
        Assert.DoesNotContain(Frames.Drawn, control => control.Kind == "Slider");
        session.Press(KeyCode.F8);
        Assert.Contains("BladeSpeed = 3", session.Config);
        Assert.Equal(80f, session.Level.Fan.BladeSpeed);
        session.Press(KeyCode.F8);
        session.Click("On");
        // After Super is switched off, one frame brings the fan back to 3 × 10 = 30.
        Frames.Run();
        Assert.Equal(30f, session.Level.Fan.BladeSpeed);
    }

    [Fact]
    public void ARebindRefusesTheCursorKeyAndEscapeCancelsIt()
    {
        using var session = new Session();
        session.Press(KeyCode.F8);
        session.Click("Toggle key: F8");
        // The cursor key is refused as the menu key with a notice, and Escape cancels the rebind
        // with F8 kept.
        session.Press(KeyCode.LeftAlt);
        Assert.True(session.Shows("Cursor key in use. Choose another."));
        session.Press(KeyCode.Escape);
        Assert.True(session.Shows("Toggle key: F8"));
        Assert.Contains("MenuKey = F8", session.Config);
    }

    [Fact]
    public void PushPowerZeroSkipsEveryFanPushAndASkippedItemPushReturnsFalse()
    {
        using var session = new Session("[Fan]\nPushPower = 0");
        session.Wind(session.Level.Player);
        Assert.Equal(0f, session.Level.Player.velocity.magnitude);
        // Zero power skips the push itself, and the patched item push returns false.
        Assert.False(session.Level.FanWind.PhysObjectHurt(session.Level.Item, Vector3.zero, 8f));
        Assert.Equal(0f, session.Level.Item.velocity.magnitude);
    }

    [Fact]
    public void PlayersAndTheirTumblingBodiesFollowThePlayerToggleAndItemsTheItemToggle()
    {
        using (var playersOff = new Session("[Fan]\nPushPlayers = False"))
        {
            playersOff.Wind(playersOff.Level.Player);
            playersOff.Wind(playersOff.TumbleBody);
            playersOff.Wind(playersOff.Level.Item);
            Assert.Equal((0f, 0f), (playersOff.Level.Player.velocity.magnitude, playersOff.TumbleBody.velocity.magnitude));
            Assert.Equal(8f, playersOff.Level.Item.velocity.magnitude, 3);
        }
        using var itemsOff = new Session("[Fan]\nPushItems = False");
        itemsOff.Wind(itemsOff.TumbleBody);
        itemsOff.Wind(itemsOff.Level.Item);
        // A tumbling body follows the player toggle, so it is still pushed at 8 when items are
        // off.
        Assert.Equal(8f, itemsOff.TumbleBody.velocity.magnitude, 3);
        Assert.Equal(0f, itemsOff.Level.Item.velocity.magnitude);
    }

    [Fact]
    public void AnotherTrapsHurtColliderIsNeverScaled()
    {
        using var session = new Session("[Fan]\nPushPower = 2\nPushPlayers = False");
        // A hurt collider other than the fan's keeps its base 10 even with PushPower 2 and player
        // pushes off.
        session.Wind(session.Level.Player, session.Level.OtherTrap);
        Assert.Equal(10f, session.Level.Player.velocity.magnitude, 3);
    }

    [Fact]
    public void ASecondTouchLaunchesOnlyAfterTheFourSecondCooldown()
    {
        using var session = new Session("[Fan]\nSuperFan = True");
        session.Touch();
        session.Wait(3.5f);
        // A touch at 3.5 seconds leaves the velocity at 250, and only the touch at 4 seconds
        // changes it, which shows a second launch.
        session.Touch();
        Assert.Equal(250f, session.TumbleBody.velocity.magnitude, 3);
        session.Wait(0.5f);
        session.Touch();
        Assert.NotEqual(250f, session.TumbleBody.velocity.magnitude, 3);
    }
}
