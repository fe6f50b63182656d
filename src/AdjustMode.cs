/*
 * Lets the player fine-tune holster offsets live and writes the result to the config file. Tick
 * reads this frame's mouse, wheel and arrow input and adds it to pending move and turn amounts.
 * Every ApplyEvery seconds of unscaled time, Flush hands those amounts to the selected target's
 * Apply delegate, which adds them to that target's config entries. Entering the mode switches off
 * the config file's save-on-set, so small changes don't rewrite the file; leaving flushes,
 * restores the flag and saves once. The overlay is built on first activation and reused, and
 * Refresh rewrites its three text lines after each change or part switch.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHolster;

/// <summary>
/// Fine-tune the holstered parts in game. LMB drag moves the selected part on the
/// camera plane, RMB drag turns it, the wheel pushes it in and out, the arrows do the
/// same in small steps (Alt turns instead of moving). Shift makes changes finer, Ctrl
/// coarser. PAGE DOWN / PAGE UP cycle parts, BACKSPACE resets one, the adjust key
/// again writes everything to the config file.
/// </summary>
internal static class AdjustMode
{
    /// <summary>
    /// A 100 pixel drag moves the part 0.025 m, or 0.00625 m with Shift (scale 0.25).
    /// </summary>
    private const float MoveSens = 0.00025f; // meters per pixel
    /// <summary>
    /// A 100 pixel drag turns the part 8 degrees, or 24 with Ctrl (scale 3).
    /// </summary>
    private const float TurnSens = 0.08f;   // degrees per pixel
    private const float ScrollStep = 0.005f; // meters per wheel notch
    private const float KeyMove = 0.002f;   // meters per key press
    private const float KeyTurn = 0.5f;     // degrees per key press
    /// <summary>
    /// Input is batched so config entries are written at most about 12.5 times a second rather than
    /// every frame.
    /// </summary>
    private const float ApplyEvery = 0.08f; // seconds between applying pending changes

    /// <summary>
    /// Changed only through SetActive, which also shows or hides the overlay and handles the save
    /// flag.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>True while mouse-driven adjusting is happening.</summary>
    public static bool Dragging => Active && (UnityInput.Current.GetMouseButton(0) || UnityInput.Current.GetMouseButton(1));

    /// <summary>
    /// One adjustable part: the config entries it owns, how screen deltas map onto them, and how
    /// they are shown.
    /// </summary>
    private class Target
    {
        public string Key;
        /// <summary>
        /// Receives the move in meters (x right, y up, z from the wheel) and the turn in degrees (x
        /// from horizontal drag, y from vertical drag).
        /// </summary>
        public Action<Vector3, Vector2> Apply;
        public Func<string> Describe;
        /// <summary>
        /// ResetTarget restores exactly these entries to their defaults.
        /// </summary>
        public ConfigEntryBase[] Entries;
    }

    private static List<Target> _targets;
    /// <summary>
    /// Built on first use, so the HolsterConfig entries must already be bound before the mode is
    /// first opened or Refresh runs.
    /// </summary>
    private static List<Target> Targets => _targets ??= BuildTargets();

    private static List<Target> BuildTargets()
    {
        var list = new List<Target>();

        list.Add(new Target
        {
            Key = "part_sword",
            Apply = (move, turn) =>
            {
                // The HipSide sign mirrors horizontal move and roll. With side 1, a 0.01 m drag
                // right lowers HipInward by 0.01 and a rightward turn raises HipRollOut.
                float side = HolsterLogic.HipSide();
                Add(HolsterConfig.HipInward, -side * move.x);
                Add(HolsterConfig.HipUp, move.y);
                Add(HolsterConfig.HipForward, move.z);
                Add(HolsterConfig.HipRollOut, side * turn.x);
                Add(HolsterConfig.HipTiltBack, turn.y);
            },
            Describe = () => Fmt(("x", HolsterConfig.HipInward.Value), ("y", HolsterConfig.HipUp.Value), ("z", HolsterConfig.HipForward.Value))
                            + Deg(HolsterConfig.HipTiltBack.Value, HolsterConfig.HipRollOut.Value),
            Entries = new ConfigEntryBase[] { HolsterConfig.HipInward, HolsterConfig.HipUp, HolsterConfig.HipForward, HolsterConfig.HipRollOut, HolsterConfig.HipTiltBack },
        });
        list.Add(new Target
        {
            Key = "part_knife",
            Apply = (move, turn) =>
            {
                float side = HolsterLogic.HipSide();
                Add(HolsterConfig.KnifeInward, -side * move.x);
                Add(HolsterConfig.KnifeUp, move.y);
                Add(HolsterConfig.KnifeForward, move.z);
                Add(HolsterConfig.KnifeRoll, side * turn.x);
                Add(HolsterConfig.KnifeTilt, turn.y);
            },
            Describe = () => Fmt(("x", HolsterConfig.KnifeInward.Value), ("y", HolsterConfig.KnifeUp.Value), ("z", HolsterConfig.KnifeForward.Value))
                            + Deg(HolsterConfig.KnifeTilt.Value, HolsterConfig.KnifeRoll.Value),
            Entries = new ConfigEntryBase[] { HolsterConfig.KnifeInward, HolsterConfig.KnifeUp, HolsterConfig.KnifeForward, HolsterConfig.KnifeRoll, HolsterConfig.KnifeTilt },
        });
        list.Add(new Target
        {
            Key = "part_axe",
            Apply = (move, turn) =>
            {
                // The axe asks HipSide for its own side and then applies the same mapping as the
                // sword.
                float side = HolsterLogic.HipSide(axe: true);
                Add(HolsterConfig.AxeInward, -side * move.x);
                Add(HolsterConfig.AxeUp, move.y);
                Add(HolsterConfig.AxeForward, move.z);
                Add(HolsterConfig.AxeRoll, side * turn.x);
                Add(HolsterConfig.AxeTilt, turn.y);
            },
            Describe = () => Fmt(("x", HolsterConfig.AxeInward.Value), ("y", HolsterConfig.AxeUp.Value), ("z", HolsterConfig.AxeForward.Value))
                            + Deg(HolsterConfig.AxeTilt.Value, HolsterConfig.AxeRoll.Value),
            Entries = new ConfigEntryBase[] { HolsterConfig.AxeInward, HolsterConfig.AxeUp, HolsterConfig.AxeForward, HolsterConfig.AxeRoll, HolsterConfig.AxeTilt },
        });
        list.Add(new Target
        {
            Key = "part_club",
            Apply = (move, turn) =>
            {
                // Back-mounted parts store whole vectors. Vertical turn goes into rotation x,
                // horizontal turn goes negated into rotation z, and rotation y is never touched
                // here.
                AddV(HolsterConfig.ClubBackPosition, move);
                AddV(HolsterConfig.ClubBackRotation, new Vector3(turn.y, 0f, -turn.x));
            },
            Describe = () => FmtV(HolsterConfig.ClubBackPosition.Value) + Deg(HolsterConfig.ClubBackRotation.Value.x, HolsterConfig.ClubBackRotation.Value.z),
            Entries = new ConfigEntryBase[] { HolsterConfig.ClubBackPosition, HolsterConfig.ClubBackRotation },
        });
        list.Add(new Target
        {
            Key = "part_quiver",
            Apply = (move, turn) =>
            {
                AddV(HolsterConfig.QuiverPosition, move);
                AddV(HolsterConfig.QuiverRotation, new Vector3(turn.y, 0f, -turn.x));
            },
            Describe = () => FmtV(HolsterConfig.QuiverPosition.Value) + Deg(HolsterConfig.QuiverRotation.Value.x, HolsterConfig.QuiverRotation.Value.z),
            Entries = new ConfigEntryBase[] { HolsterConfig.QuiverPosition, HolsterConfig.QuiverRotation },
        });
        list.Add(new Target
        {
            Key = "part_shield",
            Apply = (move, turn) =>
            {
                AddV(HolsterConfig.ShieldPosition, move);
                AddV(HolsterConfig.ShieldRotation, new Vector3(turn.y, 0f, -turn.x));
            },
            Describe = () => FmtV(HolsterConfig.ShieldPosition.Value) + Deg(HolsterConfig.ShieldRotation.Value.x, HolsterConfig.ShieldRotation.Value.z),
            Entries = new ConfigEntryBase[] { HolsterConfig.ShieldPosition, HolsterConfig.ShieldRotation },
        });

        return list;
    }

    /// <summary>
    /// Kept within 0..Targets.Count-1 by the modulo wrap in Tick.
    /// </summary>
    private static int _targetIndex;
    private static Vector3 _pendingMove;
    private static Vector2 _pendingTurn;
    /// <summary>
    /// Counts down in unscaled time, so the batching still runs when the game's time scale is
    /// changed.
    /// </summary>
    private static float _applyTimer;

    public static void Tick()
    {
        var p = Player.m_localPlayer;
        // Any of these conditions closes an open mode, which also saves the config.
        if (!HolsterConfig.Enabled.Value || p == null || p.IsDead() || Menu.IsVisible() || InventoryGui.IsVisible())
        {
            if (Active) SetActive(false);
            return;
        }

        KeyCode key = HolsterConfig.AdjustKey.Value;
        // The toggle key is ignored while chat, the console or a text input has focus.
        if (key != KeyCode.None && UnityInput.Current.GetKeyDown(key) && !TextBlocked())
        {
            SetActive(!Active);
            // Returning here keeps the toggling press from also being read as an adjustment in the
            // same frame.
            return;
        }
        if (!Active) return;

        var input = UnityInput.Current;
        // Flushing first makes pending deltas land on the part they were made for. With six parts,
        // PageDown from index 5 gives 0, and PageUp from 0 gives (0+6-1)%6 = 5.
        if (input.GetKeyDown(KeyCode.PageDown)) { Flush(); _targetIndex = (_targetIndex + 1) % Targets.Count; Refresh(); }
        if (input.GetKeyDown(KeyCode.PageUp)) { Flush(); _targetIndex = (_targetIndex + Targets.Count - 1) % Targets.Count; Refresh(); }
        // Resetting also drops any pending deltas, so they can't be applied on top of the
        // defaults.
        if (input.GetKeyDown(KeyCode.Backspace)) { ResetTarget(); Refresh(); }

        bool fine = input.GetKey(KeyCode.LeftShift) || input.GetKey(KeyCode.RightShift);
        bool coarse = input.GetKey(KeyCode.LeftControl) || input.GetKey(KeyCode.RightControl);
        // Shift takes precedence when both Shift and Ctrl are held.
        float scale = fine ? 0.25f : coarse ? 3f : 1f;

        // Holding both buttons moves and turns at once from the same mouse delta.
        Vector2 mouse = ZInput.GetMouseDelta();
        if (input.GetMouseButton(0)) _pendingMove += new Vector3(mouse.x, mouse.y, 0f) * MoveSens * scale;
        if (input.GetMouseButton(1)) _pendingTurn += new Vector2(mouse.x, mouse.y) * TurnSens * scale;

        // Scroll wheel pushes in and out.
        float scroll = input.mouseScrollDelta.y;
        // Only the sign of the wheel delta counts, so each reported scroll adds one fixed step
        // whatever its size.
        if (Mathf.Abs(scroll) > 0.01f) _pendingMove.z += Mathf.Sign(scroll) * ScrollStep * scale;

        bool turnMod = input.GetKey(KeyCode.LeftAlt) || input.GetKey(KeyCode.RightAlt);
        Vector2 arrows = Vector2.zero;
        // GetKeyDown makes a held arrow step once per press rather than repeat.
        if (input.GetKeyDown(KeyCode.RightArrow)) arrows.x += 1f;
        if (input.GetKeyDown(KeyCode.LeftArrow)) arrows.x -= 1f;
        if (input.GetKeyDown(KeyCode.UpArrow)) arrows.y += 1f;
        if (input.GetKeyDown(KeyCode.DownArrow)) arrows.y -= 1f;
        if (arrows != Vector2.zero)
        {
            if (turnMod) _pendingTurn += arrows * KeyTurn * scale;
            else _pendingMove += new Vector3(arrows.x, arrows.y, 0f) * KeyMove * scale;
        }

        _applyTimer -= Time.unscaledDeltaTime;
        // Pending input is applied only when the countdown runs out, then the countdown restarts.
        if (_applyTimer <= 0f)
        {
            _applyTimer = ApplyEvery;
            Flush();
        }
    }

    private static void Flush()
    {
        // Skipping empty batches avoids writing entries and rebuilding overlay text on idle ticks.
        if (_pendingMove == Vector3.zero && _pendingTurn == Vector2.zero) return;
        Targets[_targetIndex].Apply(_pendingMove, _pendingTurn);
        _pendingMove = Vector3.zero;
        _pendingTurn = Vector2.zero;
        Refresh();
    }

    /// <summary>
    /// Holds the file's own save-on-set setting while the mode has it switched off.
    /// </summary>
    private static bool _prevSaveOnSet = true;

    private static void SetActive(bool on)
    {
        // Guards against a repeated call overwriting the stored save flag with false.
        if (on == Active) return;
        var config = Plugin.Instance != null ? Plugin.Instance.Config : null;
        if (on)
        {
            Active = true;
            _pendingMove = Vector3.zero;
            _pendingTurn = Vector2.zero;
            if (config != null)
            {
                _prevSaveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
            }
            EnsureUI();
            _root.SetActive(true);
            Refresh();
        }
        else
        {
            // The last batch is applied before Active drops and the file is saved, so it isn't
            // lost.
            Flush();
            Active = false;
            bool saved = true;
            if (config != null)
            {
                config.SaveOnConfigSet = _prevSaveOnSet;
                // A failed save still closes the mode and hides the overlay, but the player is not
                // told that the positions were saved.
                try { config.Save(); } catch { saved = false; }
            }
            if (_root != null) _root.SetActive(false);
            if (saved) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Loc.Get("adjust_saved"), 0, null, false);
        }
    }

    private static void ResetTarget()
    {
        _pendingMove = Vector3.zero;
        _pendingTurn = Vector2.zero;
        // Defaults go through BoxedValue so float and vector entries are handled the same way.
        foreach (var e in Targets[_targetIndex].Entries) e.BoxedValue = e.DefaultValue;
    }

    private static void Add(ConfigEntry<float> e, float d)
    {
        // Skips deltas too small to survive rounding to five decimals.
        if (Mathf.Abs(d) <= 0.000001f) return;
        // Values keep five decimals, so even a fine batch of one pixel (0.0000625) still moves them.
        e.Value = Round(e.Value + d);
    }

    private static void AddV(ConfigEntry<Vector3> e, Vector3 d)
    {
        if (d == Vector3.zero) return;
        // Each component is rounded like the float entries, to five decimals.
        Vector3 v = e.Value + d;
        e.Value = new Vector3(Round(v.x), Round(v.y), Round(v.z));
    }

    /// <summary>
    /// For example, 0.1234567 becomes 0.12346.
    /// </summary>
    private static float Round(float v) => Mathf.Round(v * 100000f) / 100000f;

    /// <summary>
    /// Shows each named value with three decimals, separated by wide spaces.
    /// </summary>
    private static string Fmt(params (string, float)[] vals)
    {
        var parts = new List<string>();
        foreach (var (k, v) in vals) parts.Add($"{k} {v:0.000}");
        return string.Join("   ", parts);
    }

    private static string FmtV(Vector3 v) => $"x {v.x:0.000}   y {v.y:0.000}   z {v.z:0.000}";

    /// <summary>
    /// Puts the localized tilt and roll on a second line, each with one decimal.
    /// </summary>
    private static string Deg(float tilt, float roll) => "\n" + Loc.Get("adjust_degrees", tilt.ToString("0.0"), roll.ToString("0.0"));

    private static bool TextBlocked()
    {
        // True while chat, the console or a text input would take the keystroke.
        return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
    }

    private static GameObject _root;
    private static TMP_Text _title;
    private static TMP_Text _values;
    private static TMP_Text _help;

    private static void Refresh()
    {
        // Does nothing before the overlay exists, so calls made while the mode was never opened
        // are harmless.
        if (_root == null) return;
        var t = Targets[_targetIndex];
        // The part number is shown 1-based, for example "2 / 6" for index 1.
        _title.text = Loc.Get("adjust_title", Loc.Get(t.Key), _targetIndex + 1, Targets.Count);
        _values.text = t.Describe();
        string keys = HolsterConfig.AdjustKey.Value.ToString();
        _help.text = Loc.Get("adjust_help", keys);
    }

    private static void EnsureUI()
    {
        // Built only once; DontDestroyOnLoad keeps the overlay across scene loads.
        if (_root != null) return;
        _root = new GameObject("ValheimHolster_Adjust");
        UnityEngine.Object.DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 490;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales by screen height only, so the panel keeps its size relative to the 1080 reference
        // height.
        scaler.matchWidthOrHeight = 1f;

        var panel = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
        panel.SetParent(_root.transform, false);
        // Anchored at top centre and placed 40 units below the screen's top edge.
        panel.anchorMin = new Vector2(0.5f, 1f);
        panel.anchorMax = new Vector2(0.5f, 1f);
        panel.pivot = new Vector2(0.5f, 1f);
        panel.anchoredPosition = new Vector2(0f, -40f);
        panel.sizeDelta = new Vector2(820f, 175f);
        var bg = panel.gameObject.AddComponent<Image>();
        bg.color = new Color(0.03f, 0.025f, 0.02f, 0.82f);
        // The panel ignores raycasts, so it doesn't block mouse input to UI under it.
        bg.raycastTarget = false;

        // The font may be null; Text then leaves the component's default font.
        var font = HolsterWheel.FindGameFont();
        _title = Text(panel, font, 24f, new Color(1f, 0.78f, 0.38f), new Vector2(0f, -14f), FontStyles.Bold);
        _values = Text(panel, font, 18f, new Color(1f, 0.92f, 0.75f), new Vector2(0f, -50f), FontStyles.Normal);
        _help = Text(panel, font, 15f, new Color(0.8f, 0.74f, 0.62f, 0.9f), new Vector2(0f, -100f), FontStyles.Italic);
    }

    private static TMP_Text Text(RectTransform parent, TMP_FontAsset font, float size, Color color, Vector2 pos, FontStyles style)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = pos;
        rect.sizeDelta = new Vector2(740f, size * 2.6f);
        // The object is inactive while the text component is added, so the font is set before the
        // component is enabled.
        go.SetActive(false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        go.SetActive(true);
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = TextAlignmentOptions.Top;
        t.color = color;
        t.raycastTarget = false;
        // No wrapping keeps each value line on one row within the 740 unit width.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }
}
