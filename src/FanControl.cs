/*
 * A BepInEx plugin that lets the host or a solo player rescale fan traps. Awake binds the settings
 * and installs Harmony patches that multiply a fan's blade speed and its player and item wind
 * forces for the length of each patched call, then restore the original field values. When a fan
 * starts, its hurt collider and physics body are recorded in weak tables, so later wind and
 * collision callbacks can tell fan wind apart from other hurt sources. With the Super preset and
 * player pushing both on, a collision postfix requests a tumble for a touching player, and a
 * coroutine launches that player once the tumble begins. An IMGUI panel edits the values, frees
 * the cursor, and saves the config only when the panel closes or a new menu key is chosen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelteVan
{
    /// <summary>
    /// PluginId is also the Harmony id, so UnpatchSelf removes only the patches this plugin
    /// applied.
    /// </summary>
    [BepInPlugin(PluginId, "Zaldaren's Fan Control", "1.4.1")]
    public sealed class FanControl : BaseUnityPlugin
    {
        private const string PluginId = "Zaldaren.Dev.VelteVan";
        /// <summary>
        /// A multiplier of exactly 1 leaves the fan untouched, and the prefixes skip their work at
        /// that value.
        /// </summary>
        private const float DefaultMultiplier = 1f;
        /// <summary>
        /// This is the shared upper bound for both config ranges and both sliders.
        /// </summary>
        private const float MaxMultiplier = 20f;
        /// <summary>
        /// The blade speed floor stays above zero, so the slider can slow the blades but never stop
        /// them. Push power can reach 0, and at 0 the wind patches skip the fan's push entirely.
        /// </summary>
        private const float MinBladeSpeed = 0.25f;
        private const float MinPushPower = 0f;
        /// <summary>
        /// These preset values take the place of the saved sliders through EffectiveBladeSpeed and
        /// EffectivePushPower, so turning Super off brings back the user's own values.
        /// </summary>
        private const float SuperBladeSpeed = 8f;
        private const float SuperPushPower = 100f;

        /// <summary>
        /// This table maps each fan's hurt collider to its fan. Its keys are weak, so colliders
        /// destroyed with a level are not kept alive by this table.
        /// </summary>
        private static readonly ConditionalWeakTable<HurtCollider, FanTrap> FanColliders = new();
        /// <summary>
        /// The static patch classes read settings through this instance. OnDestroy clears it only
        /// if it still points here.
        /// </summary>
        private static FanControl plugin;
        private Harmony harmony;
        /// <summary>
        /// This becomes true only after all four core patches apply. Both ControlsActive and the
        /// menu depend on it.
        /// </summary>
        private bool hooksReady;
        private bool menuOpen;
        /// <summary>
        /// This flag is true while the plugin owns the cursor. The two fields below hold the cursor
        /// state to restore when it lets go.
        /// </summary>
        private bool controlsCursor;
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;
        private ConfigEntry<KeyCode> menuKey;
        private ConfigEntry<KeyCode> cursorKey;
        private ConfigEntry<bool> enabledOverride;
        private ConfigEntry<bool> superFan;
        private ConfigEntry<float> bladeSpeed;
        private ConfigEntry<float> pushPower;
        private ConfigEntry<bool> pushItems;
        private ConfigEntry<bool> pushPlayers;
        /// <summary>
        /// This reads the fan's private hurtCollider field. IsFanWind uses it on its fallback path.
        /// </summary>
        private static AccessTools.FieldRef<FanTrap, HurtCollider> getFanCollider;

        // Draggable panel. Its position is intentionally session-local.
        private const int WindowId = 1840225531;
        /// <summary>
        /// The width matches the 416-pixel window rect and the 26 gradient strips of 16 pixels
        /// each.
        /// </summary>
        private const float PanelWidth = 416f;
        /// <summary>
        /// OnGUI overwrites the height every frame, setting it to 350 or 185.
        /// </summary>
        private Rect window = new Rect(32f, 84f, PanelWidth, 350f);
        private GUIStyle titleStyle;
        private GUIStyle labelStyle;
        private GUIStyle secondaryStyle;
        private GUIStyle valueStyle;
        /// <summary>
        /// While this is set, Update ignores the menu key, so the key pressed during a rebind does
        /// not also close the menu.
        /// </summary>
        private bool waitingForMenuKey;
        private string menuKeyPrompt;

        private static readonly Color Panel = new Color32(16, 20, 33, 255);
        private static readonly Color Surface = new Color32(26, 33, 52, 255);
        private static readonly Color Text = new Color32(243, 246, 255, 255);
        private static readonly Color Muted = new Color32(164, 177, 205, 255);
        private static readonly Color Pink = new Color32(255, 87, 181, 255);
        private static readonly Color Blue = new Color32(116, 199, 255, 255);

        /// <summary>
        /// With Super on, these return the 8 and 100 presets, while the saved slider values stay
        /// unchanged underneath.
        /// </summary>
        private float EffectiveBladeSpeed => superFan.Value ? SuperBladeSpeed : bladeSpeed.Value;
        private float EffectivePushPower => superFan.Value ? SuperPushPower : pushPower.Value;

        private void Awake()
        {
            menuKey = Config.Bind("Controls", "MenuKey", KeyCode.F8, "Open or close Fan Control.");
            cursorKey = Config.Bind("Controls", "CursorKey", KeyCode.LeftAlt, "Hold to free the cursor for the Open tab.");
            enabledOverride = Config.Bind("Fan", "Enabled", true, "Apply the fan controls.");
            superFan = Config.Bind("Fan", "SuperFan", false, "Use the Super Fan speed and force preset.");
            bladeSpeed = Config.Bind("Fan", "BladeSpeed", DefaultMultiplier,
                new ConfigDescription("Fan blade speed multiplier.", new AcceptableValueRange<float>(MinBladeSpeed, MaxMultiplier)));
            pushPower = Config.Bind("Fan", "PushPower", DefaultMultiplier,
                new ConfigDescription("Wind force multiplier for enabled targets.", new AcceptableValueRange<float>(MinPushPower, MaxMultiplier)));
            pushItems = Config.Bind("Fan", "PushItems", true, "Wind pushes physics items.");
            pushPlayers = Config.Bind("Fan", "PushPlayers", true, "Wind pushes players, including tumbling players.");
            // Slider drags assign values every GUI frame. Turning off auto-save keeps each drag
            // from writing the file. Writes happen only in SetMenuOpen(false) and CaptureMenuKey.
            Config.SaveOnConfigSet = false;

            // The patches read plugin, so it must be set before any patch is applied.
            plugin = this;
            harmony = new Harmony(PluginId);
            try
            {
                // FieldRefAccess throws if the field is missing. That sends startup into the catch
                // block before any patching state is marked ready.
                getFanCollider = AccessTools.FieldRefAccess<FanTrap, HurtCollider>("hurtCollider");
                harmony.CreateClassProcessor(typeof(RegisterFan)).Patch();
                harmony.CreateClassProcessor(typeof(BladeSpeed)).Patch();
                harmony.CreateClassProcessor(typeof(PlayerWind)).Patch();
                harmony.CreateClassProcessor(typeof(ItemWind)).Patch();
                // Set after all four patches succeed. The Super contact hooks install separately,
                // and if they fail only contact launches are lost.
                hooksReady = true;
                InstallSuperFanContact();
                Logger.LogInfo("Fan Control ready. Menu key: " + menuKey.Value);
            }
            catch (Exception e)
            {
                // Any patches applied before the failure are removed, so the game runs unmodified.
                // hooksReady stays false, so the menu shows the unavailable notice.
                harmony.UnpatchSelf();
                Logger.LogError("Fan Control could not attach to this R.E.P.O. build: " + e);
            }
        }

        private void Update()
        {
            // Setting the menu key to KeyCode.None turns off the hotkey. The Open tab still opens
            // the menu.
            if (!waitingForMenuKey && menuKey.Value != KeyCode.None && Input.GetKeyDown(menuKey.Value))
            {
                SetMenuOpen(!menuOpen);
            }
        }

        private void LateUpdate()
        {
            // The cursor is freed only while the game window has focus, and then either while the
            // menu is open or while the cursor key is held. Losing focus hands the cursor back.
            bool released = Application.isFocused && (menuOpen || (cursorKey.Value != KeyCode.None && Input.GetKey(cursorKey.Value)));
            SetCursorReleased(released);
        }

        private void SetCursorReleased(bool released)
        {
            // The game's cursor state is captured only on the change to released and restored only
            // on the change back. Repeated calls with the same value never overwrite the snapshot.
            if (controlsCursor != released)
            {
                if (released)
                {
                    previousCursorLock = Cursor.lockState;
                    previousCursorVisible = Cursor.visible;
                }
                else
                {
                    Cursor.lockState = previousCursorLock;
                    Cursor.visible = previousCursorVisible;
                }
                controlsCursor = released;
            }

            // While owned, the cursor is forced free every frame, so the cursor stays free even if
            // other code changes it earlier in the frame.
            if (controlsCursor)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // Persist only explicit UI decisions, never every physics frame.
        private void SetMenuOpen(bool open)
        {
            // Nothing happens when the state is unchanged, so closing an already closed menu does
            // not save again.
            if (menuOpen == open) return;
            menuOpen = open;
            // Closing cancels any pending rebind and writes every setting changed while the menu
            // was open in one save.
            if (!open)
            {
                waitingForMenuKey = false;
                menuKeyPrompt = null;
                Config.Save();
            }
        }

        private void OnDisable()
        {
            // The cursor is released back first, restoring the snapshot taken when the plugin took
            // control. Then the menu closes and saves.
            SetCursorReleased(false);
            SetMenuOpen(false);
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (plugin == this) plugin = null;
        }

        /// <summary>
        /// Every patch checks this first. If hooks failed, the plugin is disabled, controls are
        /// switched off, or the local player is a lobby guest, the game's own fan behaviour runs
        /// untouched.
        /// </summary>
        private static bool ControlsActive => plugin != null && plugin.hooksReady && plugin.isActiveAndEnabled
            && plugin.enabledOverride.Value && SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// The fast path is the table filled by RegisterFan, and Unity's bool test treats a
        /// destroyed fan as missing. The fallback searches parents for a FanTrap and accepts only
        /// that fan's own hurtCollider, so other hurt colliders under a fan are not treated as
        /// wind. Fallback results are not cached.
        /// </summary>
        private static bool IsFanWind(HurtCollider collider)
        {
            if (FanColliders.TryGetValue(collider, out FanTrap trap) && trap)
            {
                return true;
            }

            trap = collider.GetComponentInParent<FanTrap>();
            return trap && getFanCollider.Invoke(trap) == collider;
        }
        private void OnGUI()
        {
            // The styles are built lazily here because GUI.skin can only be used inside OnGUI.
            if (titleStyle == null)
            {
                titleStyle = TextStyle(24, Text, TextAnchor.MiddleLeft, FontStyle.Bold);
                labelStyle = TextStyle(14, Text, TextAnchor.MiddleLeft, FontStyle.Bold);
                secondaryStyle = TextStyle(12, Muted, TextAnchor.MiddleLeft);
                valueStyle = TextStyle(15, Blue, TextAnchor.MiddleRight, FontStyle.Bold);
            }

            if (!menuOpen) { DrawOpenTab(); return; }
            CaptureMenuKey(Event.current);
            // When only a notice is drawn (hooks failed, or the player is a guest), the panel
            // shrinks to 185 pixels.
            window.height = hooksReady && SemiFunc.IsMasterClientOrSingleplayer() ? 350f : 185f;
            // Clamping keeps the panel on screen after a resize. Mathf.Max pins it to 0 when the
            // screen is smaller than the panel.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            // GUIStyle.none leaves the window frame undrawn, so DrawMenu paints its own
            // background.
            window = GUI.Window(WindowId, window, DrawMenu, string.Empty, GUIStyle.none);
        }

        private void DrawOpenTab()
        {
            // The tab is 88 by 34 pixels, 12 pixels from the right edge and centred vertically. On
            // a 1920 by 1080 screen it sits at x 1820, y 523.
            float left = Screen.width - 88f - 12f, top = (Screen.height - 34f) / 2f;
            if (GUI.Button(new Rect(left, top, 88f, 34f), "Open")) SetMenuOpen(true);
            // The hold hint appears only while the cursor is locked or hidden, and only if a
            // cursor key is set.
            if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
                if (cursorKey.Value != KeyCode.None)
                {
                    string key = cursorKey.Value == KeyCode.LeftAlt ? "Left Alt" : cursorKey.Value.ToString();
                    GUI.Label(new Rect(left, top + 36f, 88f, 18f), "Hold " + key, secondaryStyle);
                }
        }

        private void DrawMenu(int id)
        {
            Fill(new Rect(0f, 0f, PanelWidth, window.height), Panel);
            // The top stripe is built from 26 strips, 16 pixels each, which covers the full
            // 416-pixel width. The blend factor i/25 runs from 0 at pink to 1 at blue.
            for (int i = 0; i < 26; i++) Fill(new Rect(i * 16f, 0f, 16f, 3f), Color.Lerp(Pink, Blue, i / 25f));
            GUI.Label(new Rect(18f, 12f, 250f, 32f), "Fan Control", titleStyle);
            GUI.Label(new Rect(19f, 45f, 240f, 20f), "SelvoLor Menu", secondaryStyle);
            GUI.Label(new Rect(253f, 45f, 150f, 20f), "created by Zaldaren.Dev", secondaryStyle);
            if (GUI.Button(new Rect(374f, 14f, 25f, 25f), "×")) SetMenuOpen(false);
            DrawToggleKey();
            if (!hooksReady) DrawNotice("Fan controls unavailable", "Check the BepInEx log for the startup error.");
            else if (!SemiFunc.IsMasterClientOrSingleplayer()) DrawNotice("Lobby guest", "The host controls the fans. You can adjust them in solo play.");
            else DrawControls();
            // Only the header band can be dragged. It stops at x 366, so the close button at x 374
            // still takes clicks.
            GUI.DragWindow(new Rect(0f, 3f, 366f, 64f));
        }

        private void DrawToggleKey()
        {
            string label = waitingForMenuKey ? menuKeyPrompt : "Toggle key: " + menuKey.Value;
            if (GUI.Button(new Rect(18f, 73f, 242f, 24f), label))
            {
                // A second click on the button cancels a pending rebind.
                waitingForMenuKey = !waitingForMenuKey;
                menuKeyPrompt = waitingForMenuKey ? "Press a key (Esc cancels)" : null;
            }
        }

        private void CaptureMenuKey(Event current)
        {
            // CaptureMenuKey runs in OnGUI before the window draws. It acts only on a real
            // key-down while a rebind is pending.
            if (!waitingForMenuKey || current.type != EventType.KeyDown || current.keyCode == KeyCode.None) return;
            KeyCode key = current.keyCode;
            // The event is consumed, so the key press does not also reach the panel's controls.
            current.Use();
            // The cursor key is refused because one key cannot both toggle the menu and free the
            // cursor. The rebind stays pending.
            if (key != KeyCode.Escape && key == cursorKey.Value)
            {
                menuKeyPrompt = "Cursor key in use. Choose another.";
                return;
            }
            waitingForMenuKey = false;
            menuKeyPrompt = null;
            // Escape cancels and leaves the old key. This also means Escape can never become the
            // menu key.
            if (key == KeyCode.Escape) return;
            menuKey.Value = key;
            // The new key is saved immediately, even though the menu stays open.
            Config.Save();
        }

        private void DrawControls()
        {
            enabledOverride.Value = GUI.Toggle(new Rect(277f, 72f, 122f, 25f), enabledOverride.Value, "Controls enabled");
            Fill(new Rect(18f, 105f, 380f, 52f), Surface);
            Fill(new Rect(18f, 105f, 3f, 52f), superFan.Value && enabledOverride.Value ? Pink : Blue);
            GUI.Label(new Rect(30f, 119f, 210f, 24f), "Super Fan", labelStyle);
            // The caller's GUI.enabled is saved here and restored at the end, so the disabled
            // sections do not leak into later GUI code.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && enabledOverride.Value;
            if (GUI.Button(new Rect(313f, 117f, 68f, 27f), superFan.Value ? "On" : "Off")) superFan.Value = !superFan.Value;

            // Under Super, the sliders are greyed out as well as showing the preset values.
            GUI.enabled = GUI.enabled && !superFan.Value;
            float visibleSpeed = DrawSlider(168f, "Blade speed", EffectiveBladeSpeed, MinBladeSpeed);
            float visiblePush = DrawSlider(222f, "Push power", EffectivePushPower, MinPushPower);
            // Values are written back only when the sliders can be used. Otherwise Super's
            // displayed 8 and 100 would overwrite the saved values.
            if (GUI.enabled)
            {
                bladeSpeed.Value = visibleSpeed; pushPower.Value = visiblePush;
            }
            GUI.enabled = enabled && enabledOverride.Value;
            pushItems.Value = GUI.Toggle(new Rect(20f, 280f, 150f, 24f), pushItems.Value, "Push items");
            pushPlayers.Value = GUI.Toggle(new Rect(184f, 280f, 150f, 24f), pushPlayers.Value, "Push players");
            GUI.enabled = enabled;
            if (menuKey.Value != KeyCode.None) GUI.Label(new Rect(20f, 315f, 230f, 20f), menuKey.Value + " to close", secondaryStyle);
            // Reset changes only the in-memory entries. The config file is written when the menu
            // closes.
            if (GUI.Button(new Rect(280f, 312f, 118f, 26f), "Reset settings"))
            {
                enabledOverride.Value = true; superFan.Value = false;
                bladeSpeed.Value = DefaultMultiplier; pushPower.Value = DefaultMultiplier;
                pushItems.Value = true; pushPlayers.Value = true;
            }
        }

        private float DrawSlider(float top, string title, float value, float min)
        {
            GUI.Label(new Rect(20f, top, 233f, 22f), title, labelStyle);
            // The text shows the current multiplier, plus the maximum when not under Super. For
            // example, a normal value shows as "1.5× / 20×" and a Super value as "8×".
            string valueText = superFan.Value ? value.ToString("0.##") + "×" : value.ToString("0.##") + "× / " + MaxMultiplier + "×";
            GUI.Label(new Rect(296f, top, 100f, 22f), valueText, valueStyle);
            // Under Super, a flat bar is drawn and the value comes back unchanged, so no slider
            // input is possible.
            if (superFan.Value) { Fill(new Rect(20f, top + 31f, 376f, 3f), Blue); return value; }
            // The slider result always lies between min and MaxMultiplier.
            return GUI.HorizontalSlider(new Rect(20f, top + 27f, 376f, 19f), value, min, MaxMultiplier);
        }

        private void DrawNotice(string title, string detail)
        {
            Fill(new Rect(18f, 105f, 380f, 68f), Surface);
            GUI.Label(new Rect(30f, 114f, 350f, 24f), title, labelStyle);
            GUI.Label(new Rect(30f, 138f, 350f, 25f), detail, secondaryStyle);
        }

        private static GUIStyle TextStyle(int size, Color color, TextAnchor alignment, FontStyle weight = FontStyle.Normal)
        {
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = alignment, normal = { textColor = color } };
        }

        private static void Fill(Rect rect, Color color)
        {
            // Drawing happens only on Repaint, since layout and input events draw nothing.
            // GUI.color tints the white texture and is restored afterwards.
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }
        /// <summary>
        /// A contact launch also needs the contact hooks installed, the Super preset on, and player
        /// pushing allowed.
        /// </summary>
        private static bool ContactActive => ControlsActive && plugin.contactHooksReady && plugin.superFan.Value && plugin.pushPlayers.Value;

        // Mirror the fan's existing player wind, but launch from the existing
        // contact callback. Use the game's tumble state and force path directly
        // so fan collider callbacks cannot interrupt the requested launch.
        private void InstallSuperFanContact()
        {
            // This try block is separate from the core patches. A failure here leaves the speed
            // and wind controls working and only turns off contact launches.
            try
            {
                getTumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
                isPlayerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
                isTumbling = AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");
                getTumbleOwner = AccessTools.FieldRefAccess<PlayerTumble, PlayerAvatar>("playerAvatar");
                getCollisionOwner = AccessTools.FieldRefAccess<PlayerAvatarCollision, PlayerAvatar>("PlayerAvatar");
                requestTumble = BindTumble<Action<PlayerTumble, bool, bool>>("TumbleRequest");
                holdTumble = BindTumble<Action<PlayerTumble, float>>("TumbleOverrideTime");
                armImpactDamage = BindTumble<Action<PlayerTumble, float, int>>("ImpactHurtSet");
                applyTumbleForce = BindTumble<Action<PlayerTumble, Vector3>>("TumbleForce");
                // The two contact patches are applied only after every accessor and delegate has
                // bound. Until then, contactHooksReady stays false.
                harmony.CreateClassProcessor(typeof(RegisterFanBody)).Patch();
                harmony.CreateClassProcessor(typeof(SuperFanCollision)).Patch();
                contactHooksReady = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Super Fan contact launches are unavailable: " + e);
            }
        }

        /// <summary>
        /// BindTumble builds an open delegate to a method declared on PlayerTumble, with the
        /// instance as the first argument. A missing method or a mismatched signature throws into
        /// the caller's catch.
        /// </summary>
        private static T BindTumble<T>(string name) where T : Delegate
        {
            return AccessTools.MethodDelegate<T>(AccessTools.DeclaredMethod(typeof(PlayerTumble), name));
        }

        /// <summary>
        /// The owner is found by three routes in turn: an avatar among the parents, then a
        /// collision component's owner, then a tumble component's owner. If none match, it returns
        /// null.
        /// </summary>
        private static PlayerAvatar FindPlayer(Collider collider)
        {
            PlayerAvatar player = collider.GetComponentInParent<PlayerAvatar>();
            if (player) return player;
            PlayerAvatarCollision collision = collider.GetComponentInParent<PlayerAvatarCollision>();
            if (collision) return getCollisionOwner.Invoke(collision);
            PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
            return tumble ? getTumbleOwner.Invoke(tumble) : null;
        }

        private static System.Collections.IEnumerator LaunchWhenTumbling(PlayerAvatar player, PlayerTumble tumble, Vector3 force)
        {
            // The coroutine polls once per frame for up to one second of game time. It quits early
            // if Super contact turns off, the player or tumble is destroyed, or the player becomes
            // disabled.
            float deadline = Time.time + 1f;
            while (ContactActive && player && tumble && !isPlayerDisabled.Invoke(player))
            {
                if (isTumbling.Invoke(tumble))
                {
                    // Hold the tumble for three seconds and arm impact damage.
                    holdTumble.Invoke(tumble, ContactTumbleSeconds);
                    armImpactDamage.Invoke(tumble, ContactTumbleSeconds, ContactImpactDamage);
                    // The force goes in only after the tumble is held and impact damage is armed,
                    // so the launch happens inside the held tumble.
                    applyTumbleForce.Invoke(tumble, force);
                    yield break;
                }
                if (Time.time >= deadline)
                {
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// ConditionalWeakTable values must be reference types. A mutable holder lets the cooldown
        /// time be updated in place.
        /// </summary>
        private sealed class ContactCooldown
        {
            public float Until;
        }
        /// <summary>
        /// This table maps a fan's physics object to its fan. SuperFanCollision looks up contacts
        /// in it.
        /// </summary>
        private static readonly ConditionalWeakTable<PhysGrabObject, FanTrap> FanBodies = new();
        /// <summary>
        /// Each player has one cooldown, and a player's entry is created the first time that player
        /// is touched.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerAvatar, ContactCooldown> ContactCooldowns = new();

        /// <summary>
        /// The final launch vector always has this length.
        /// </summary>
        private const float ContactLaunchForce = 250f;
        private const float ContactTumbleSeconds = 3f;
        private const int ContactImpactDamage = 60;
        /// <summary>
        /// This delay is longer than the one-second tumble wait, so a second contact cannot start a
        /// launch while the first is still pending.
        /// </summary>
        private const float ContactCooldownSeconds = 4f;
        private static AccessTools.FieldRef<PlayerAvatar, PlayerTumble> getTumble;
        private static AccessTools.FieldRef<PlayerAvatar, bool> isPlayerDisabled;
        private static AccessTools.FieldRef<PlayerTumble, bool> isTumbling;
        private static AccessTools.FieldRef<PlayerTumble, PlayerAvatar> getTumbleOwner;
        private static AccessTools.FieldRef<PlayerAvatarCollision, PlayerAvatar> getCollisionOwner;
        private static Action<PlayerTumble, bool, bool> requestTumble;
        private static Action<PlayerTumble, float> holdTumble;
        private static Action<PlayerTumble, float, int> armImpactDamage;
        private static Action<PlayerTumble, Vector3> applyTumbleForce;
        private bool contactHooksReady;

        [HarmonyPatch(typeof(FanTrap), "Start")]
        private static class RegisterFan
        {
            /// <summary>
            /// The hurt collider is stored only if the fan has one. Removing it first keeps Add
            /// from throwing when the same collider is registered twice.
            /// </summary>
            private static void Postfix(FanTrap __instance, HurtCollider ___hurtCollider)
            {
                if (___hurtCollider)
                {
                    FanColliders.Remove(___hurtCollider);
                    FanColliders.Add(___hurtCollider, __instance);
                }
            }
        }

        [HarmonyPatch]
        private static class BladeSpeed
        {
            /// <summary>
            /// The same prefix and finalizer wrap both the fan's Update and its FixedUpdate.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(FanTrap), "Update");
                yield return AccessTools.DeclaredMethod(typeof(FanTrap), "FixedUpdate");
            }
            /// <summary>
            /// The maximum blade speed is multiplied only for the length of the call, and __state
            /// keeps the original. For example, a base of 10 with a multiplier of 3 reads 30 during
            /// the call and is put back to 10 afterwards.
            /// </summary>
            private static void Prefix(ref float ___fanBladeMaxSpeed, out float? __state)
            {
                __state = null;
                // Skipping at exactly 1 leaves __state null, so the finalizer writes nothing.
                if (!ControlsActive || plugin.EffectiveBladeSpeed == DefaultMultiplier) return;
                __state = ___fanBladeMaxSpeed;
                ___fanBladeMaxSpeed *= plugin.EffectiveBladeSpeed;
            }

            /// <summary>
            /// A finalizer runs even if the original method throws. This restores the field every
            /// time, so the multipliers never stack from frame to frame.
            /// </summary>
            private static void Finalizer(ref float ___fanBladeMaxSpeed, float? __state)
            {
                if (__state.HasValue) ___fanBladeMaxSpeed = __state.Value;
            }
        }

        // Keep the native fan checks/effects, but scale the hit and tumble forces.
        [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
        private static class PlayerWind
        {
            /// <summary>
            /// Returning false skips the original PlayerHurt entirely when player pushing is off or
            /// push power is 0. Otherwise both forces are scaled for the call and restored by the
            /// finalizer.
            /// </summary>
            private static bool Prefix(HurtCollider __instance, ref float ___playerHitForce, ref float ___playerTumbleForce,
                out (float hitForce, float tumbleForce)? __state)
            {
                __state = null;
                if (!ControlsActive || !IsFanWind(__instance)) return true;
                float multiplier = plugin.EffectivePushPower;
                if (!plugin.pushPlayers.Value || multiplier == 0f) return false;
                // At a multiplier of 1 the original runs unchanged, and __state stays null.
                if (multiplier == DefaultMultiplier) return true;
                __state = (___playerHitForce, ___playerTumbleForce);
                ___playerHitForce *= multiplier;
                ___playerTumbleForce *= multiplier;
                return true;
            }

            private static void Finalizer(ref float ___playerHitForce, ref float ___playerTumbleForce, (float hitForce, float tumbleForce)? __state)
            {
                if (__state.HasValue)
                {
                    ___playerHitForce = __state.Value.hitForce;
                    ___playerTumbleForce = __state.Value.tumbleForce;
                }
            }
        }

        [HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
        private static class ItemWind
        {
            /// <summary>
            /// Tumbling players show up here as physics objects with a PlayerTumble among their
            /// parents, so they follow the player toggle instead of the item toggle. A skipped call
            /// reports false as its result. Scaling the third argument changes only the value
            /// passed into this call.
            /// </summary>
            private static bool Prefix(HurtCollider __instance, PhysGrabObject __0, ref float __2, ref bool __result)
            {
                if (!ControlsActive || !IsFanWind(__instance)) return true;
                bool isPlayer = __0 && __0.GetComponentInParent<PlayerTumble>() != null;
                bool allowed = isPlayer ? plugin.pushPlayers.Value : plugin.pushItems.Value;
                float multiplier = plugin.EffectivePushPower;
                if (!allowed || multiplier == 0f) { __result = false; return false; }
                __2 *= multiplier; return true;
            }
        }

        [HarmonyPatch(typeof(FanTrap), "Start")]
        private static class RegisterFanBody
        {
            /// <summary>
            /// This prefers the fan's own physgrabobject field and falls back to a PhysGrabObject
            /// among its parents. Remove before Add avoids a duplicate-key exception.
            /// </summary>
            private static void Postfix(FanTrap __instance, PhysGrabObject ___physgrabobject)
            {
                PhysGrabObject body = ___physgrabobject ? ___physgrabobject : __instance.GetComponentInParent<PhysGrabObject>();
                if (!body) return;
                FanBodies.Remove(body);
                FanBodies.Add(body, __instance);
            }
        }

        /// <summary>
        /// This postfix runs on every impact detector's collision stay. It returns early unless the
        /// body belongs to a registered, still-living fan.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay", new Type[] { typeof(Collision) })]
        private static class SuperFanCollision
        {
            private static void Postfix(Collision __0, PhysGrabObject ___physGrabObject)
            {
                if (!ContactActive || !___physGrabObject || !FanBodies.TryGetValue(___physGrabObject, out FanTrap trap) || !trap) return;

                // Resolve the owning avatar from the contact collider itself.
                Collider contact = __0.collider;
                PlayerAvatar player = contact ? FindPlayer(contact) : null;
                if (!player || isPlayerDisabled.Invoke(player)) return;

                PlayerTumble tumble = getTumble.Invoke(player);
                if (!tumble) return;

                var cooldown = ContactCooldowns.GetOrCreateValue(player);
                // The cooldown starts before the tumble request. Even a launch the coroutine later
                // abandons blocks another attempt for four seconds.
                if (Time.time < cooldown.Until) return;
                cooldown.Until = Time.time + ContactCooldownSeconds;

                // This is the horizontal direction from the fan to the player. If the player is
                // almost straight above or below, it falls back to the fan's flattened forward
                // direction, and then to world forward.
                Vector3 away = Vector3.ProjectOnPlane(player.transform.position - trap.transform.position, Vector3.up);
                if (away.sqrMagnitude < 0.001f) away = Vector3.ProjectOnPlane(trap.transform.forward, Vector3.up);
                if (away.sqrMagnitude < 0.001f) away = Vector3.forward;

                // Request tumble now, then use the game's own tumble state and
                // force/override functions once the tumble has started.
                Vector3 launch = (away.normalized + Vector3.up * 0.45f).normalized * ContactLaunchForce;
                // The launch is the unit away vector plus 0.45 up, normalised and scaled to 250.
                // For away (1,0,0), that gives about (228, 103, 0).
                requestTumble.Invoke(tumble, true, false);
                // The coroutine runs on the plugin, so it stops if the plugin object is destroyed.
                plugin.StartCoroutine(LaunchWhenTumbling(player, tumble, launch));
            }
        }
    }
}
