using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHolster {
  /// <summary>
  /// Quick Holster Wheel: hold Hide to open; mouse spin, scroll wheel or right stick to choose;
  /// release Hide to draw the selected item.
  /// Slots sweep from the selection pointer and pop in when the wheel opens; colored glow on selection.
  /// </summary>
  internal static class HolsterWheel {
    // amber/gold accents on near-black warm glass
    private static readonly Color Gold = new Color(1f, 0.78f, 0.38f);
    private static readonly Color BgCenter = new Color(0f, 0f, 0f, 0.92f);
    private static readonly Color PlateColor = new Color(0.030f, 0.025f, 0.020f, 0.88f);
    private static readonly Color TrackColor = new Color(1f, 0.82f, 0.50f, 0.28f);
    private static readonly Color SlotBase = new Color(0.030f, 0.025f, 0.020f, 0.95f);
    private static readonly Color SlotBaseSelected = new Color(0.20f, 0.12f, 0.04f, 0.97f);
    private static readonly Color RimIdle = new Color(1f, 0.85f, 0.60f, 0.35f);
    private static readonly Color RimHolstered = new Color(0.55f, 0.80f, 1f, 0.60f);
    private static readonly Color LabelColor = new Color(1f, 0.92f, 0.75f);
    private static readonly Color SubLabelColor = new Color(0.80f, 0.74f, 0.62f, 0.85f);
    private static readonly Color PickColor = new Color(0.45f, 1f, 0.55f);
    private static readonly Color HintColor = new Color(0.80f, 0.74f, 0.62f, 0.7f);

    // the ring is laid out at a 1920x1080 reference size; the CanvasScaler fits it to the screen
    private const float RingRadius = 175f;
    private const float SlotSize = 84f;

    private const float IconSize = 58f;
    private const float MouseStep = 55f;        // accumulated mouse-X px per slot step

    private static float _pendingTapAt = -1f, _clickSwallowUntil, _closingAt = -1f, _swallowUntil; // wheel-quick-draw swallows (stick) / clicks (mouse)
    private static bool _wheelChecked;           // one wheel probe per hold
    private static float _holdStart;             // Hide press time (for the hold delay)
    private static bool _secondPress;            // Hide pressed again right after a quick draw
    private static float _openedAt;              // wheel open time (drives the entry animation)
    private static float _labelChangedAt;        // last selection change (drives the label pop)
    private static ItemDrop.ItemData _pickR, _pickL; // side-specific pick choices (armourer pre-pick)
    private static int _targetIndex;
    private static float _currentIndex;
    private static float _spinVelocity;
    private static float _mouseAccum;

    private const float SpinSmooth = 0.075f;
    private const float FadeInTime = 0.14f, FadeOutTime = 0.10f;
    private const float SlotInTime = 0.22f, SlotStagger = 0.03f;
    private const float LabelPopTime = 0.16f;
    private const float SelectSpring = 18f;

    private static GameObject _root;
    private static CanvasGroup _group;
    private static RectTransform _content, _ring, _pointer;
    private static TMP_Text _label, _subLabel, _picksLabel, _hint;
    private static readonly List<Slot> _slots = new();

    /// <summary>True while the Hide key is physically held (wheel or not).</summary>
    public static bool Holding { get; private set; }
    public static bool IsOpen { get; private set; }

    /// <summary>Eats inventory input while the wheel is open and briefly after a gamepad close.</summary>
    public static bool BlocksInput => IsOpen || Time.unscaledTime < _swallowUntil;

    /// <summary>Broader window that also swallows mouse clicks briefly after a mouse close.</summary>
    public static bool BlocksClicks => BlocksInput || Time.unscaledTime < _clickSwallowUntil;

    /// <summary>selected index wrapped onto the item loop</summary>
    private static int Selected => _items.Count == 0 ? -1 : Mod(_targetIndex, _items.Count);
    /// <summary>
    /// C# % keeps the sign of the dividend, so the extra +n brings negatives onto the loop: Mod(-1,
    /// 5) = ((-1 % 5) + 5) % 5 = 4.
    /// </summary>
    private static int Mod(int a, int n) => ((a % n) + n) % n;

    private static float Dt => Time.unscaledDeltaTime;
    private static float Now => Time.unscaledTime;
    private static List<ItemDrop.ItemData> _items = new();
    private static int _shownSelected = -1;

    public static void OnHideDown() {
      Holding = true;
      // The last route pressed decides which button Tick polls for the hold.
      _gamepad = false;
      _holdStart = Now;
      _wheelChecked = false;
      // A second Hide press counts only while the first tap is still pending inside the double-tap
      // window; such a press never opens the wheel.
      _secondPress = _pendingTapAt >= 0f && Now - _pendingTapAt <= HolsterConfig.DoubleTapWindow.Value;
    }

    /// <summary>Pad route: holding JoyHide opens the wheel; the right stick changes items, B cancels.</summary>
    private static bool _gamepad;
    public static void OnJoyHideDown() {
      Holding = true;
      _gamepad = true;
      _joyWheelUsed = false;
      _holdStart = Now;
      _wheelChecked = false;
      // The pad route has no double-tap.
      _secondPress = false;
    }

    /// <summary>Set when the gamepad wheel actually opened: releasing B must not also toggle-stow.</summary>
    private static bool _joyWheelUsed;
    /// <summary>
    /// Reads and clears, so it reports true at most once per wheel opening.
    /// </summary>
    public static bool ConsumeJoyRelease() { bool v = _joyWheelUsed; _joyWheelUsed = false; return v; }

    public static void Tick() {
      Player p = Player.m_localPlayer;
      if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible()) {
        Holding = false;
        _pendingTapAt = -1f;
        _secondPress = false;
        Close(instant: true); // never leave the wheel up behind a menu or after death
        return;
      }

      if (IsOpen || _closingAt >= 0f) Animate();

      // single-tap timeout: act on the first Hide press
      if (!Holding && _pendingTapAt >= 0f && Now - _pendingTapAt > HolsterConfig.DoubleTapWindow.Value) {
        _pendingTapAt = -1f;
        HolsterLogic.TapHide(p);
      }

      if (!Holding) return;
      bool held = _gamepad ? ZInput.GetButton("JoyHide") : ZInput.GetButton("Hide");
      if (held) {
        // open the wheel after the hold delay (only when the press is not a double-tap)
        if (!IsOpen && !_secondPress && !_wheelChecked
            && Now - _holdStart >= HolsterConfig.WheelHoldTime.Value) {
          // Set before probing so WheelItems runs once per hold; an empty list keeps the wheel
          // shut until Hide is pressed again.
          _wheelChecked = true;
          _items = HolsterLogic.WheelItems(p);
          if (_items.Count > 0) {
            Open(p);
            if (_gamepad) _joyWheelUsed = true;
          }
        }

        if (IsOpen && _gamepad) {
          // Clearing Holding stops the later release from drawing the selection.
          if (ZInput.GetButtonDown("JoyButtonB")) { Holding = false; Close(instant: false); return; }
          ReadStickInput();
          return;
        }

        if (IsOpen) {
          bool dual = HolsterLogic.DualWieldInstalled;
          // middle click cancels the wheel; so does right click unless Dual Wield uses it for picks
          if (BepInEx.UnityInput.Current.GetMouseButtonDown(2)
              || (!dual && BepInEx.UnityInput.Current.GetMouseButtonDown(1))) {
            Holding = false;
            Close(instant: false);
            return;
          }
          if (dual) ReadPickInput();
          ReadSpinInput();
        }
        return;
      }

      Holding = false;        // release
      if (IsOpen) {
        // snapshot before Close (which nulls the picks via Open on next show)
        int sel = Selected;
        // Selected is -1 only for an empty list, so item is null then.
        ItemDrop.ItemData item = sel >= 0 ? _items[sel] : null;
        ItemDrop.ItemData pickR = _pickR, pickL = _pickL;
        Close(instant: false);

        // side-specific picks → armourer pre-pick (draw R and/or L as one atomic action)
        if (pickR != null || pickL != null) {
          HolsterLogic.EquipHands(p, pickR, pickL);
        } else if (item != null && !item.m_equipped && !p.InAttack() && !p.InDodge()) {
          p.EquipItem(item);
        }
      } else if (!_gamepad) {
        if (_secondPress) {
          _secondPress = false;
          _pendingTapAt = -1f;
          HolsterLogic.EmptyHands(p);
        } else if (HolsterConfig.DoubleTapEmpty.Value
              && (VanillaAccess.RightItem(p) != null || VanillaAccess.LeftItem(p) != null)) {
          // Only worth waiting when a hand holds something and double-tap emptying is enabled.
          _pendingTapAt = Now;   // wait for a possible second tap
        } else {
          HolsterLogic.TapHide(p);
        }
      }
    }

    // ------------------------------------------------------------------ input

    /// <summary>Left click toggles the LEFT (off) hand pick on the selected item, shown as E; right
    /// click toggles the RIGHT (main) hand, shown as D. Picking a side moves an item off the other.</summary>

    private static void ReadPickInput() {
      int sel = Selected;
      if (sel < 0) return;
      ItemDrop.ItemData item = _items[sel];

      if (BepInEx.UnityInput.Current.GetMouseButtonDown(0)) {        // E → LEFT hand (off)
        if (_pickL == item) _pickL = null;
        else { _pickL = item; if (_pickR == item) _pickR = null; }
        UpdatePicksLabel();
      }
      if (BepInEx.UnityInput.Current.GetMouseButtonDown(1)) {        // D → RIGHT hand (main)
        if (_pickR == item) _pickR = null;
        else { _pickR = item; if (_pickL == item) _pickL = null; }
        UpdatePicksLabel();
      }
    }

    private static string ItemName(ItemDrop.ItemData item)
      => Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;

    private static void UpdatePicksLabel() {
      if (_picksLabel == null) return;
      string leftName = _pickL != null ? ItemName(_pickL) : "—";
      string rightName = _pickR != null ? ItemName(_pickR) : "—";
      // The label stays blank until a side is picked; an unpicked side shows a dash.
      _picksLabel.text = _pickL == null && _pickR == null ? "" : $"E: {leftName}   ·   D: {rightName}";
    }

    /// <summary>Pad equivalent of the mouse spin: the right stick (or D-pad) moves the selection one
    /// slot per push, repeating while held.</summary>
    private static float _stickRepeatAt;
    private const float StickRepeat = 0.20f;
    private static void ReadStickInput() {
      if (_items.Count <= 1) return;
      float x = ZInput.GetJoyRightStickX();
      // Stick inside 0.15 counts as centred and the D-pad is read instead.
      if (Mathf.Abs(x) < 0.15f) // D-pad fallback
        x = ZInput.GetButton("JoyDPadRight") ? 1f : ZInput.GetButton("JoyDPadLeft") ? -1f : 0f;
      // Below half deflection the push counts as released; zeroing the timer lets the next push
      // step at once and tags it as fresh for the longer first delay.
      if (Mathf.Abs(x) < 0.5f) { _stickRepeatAt = 0f; return; }
      if (Now < _stickRepeatAt) return;
      _targetIndex += x > 0f ? 1 : -1;
      // The old _stickRepeatAt is read before it is overwritten; 0 marks a fresh push, so the
      // first repeat waits 0.32 s and later ones 0.20 s while the stick stays held.
      _stickRepeatAt = Now + (_stickRepeatAt == 0f ? StickRepeat + 0.12f : StickRepeat);
    }

    private static void ReadSpinInput() {
      if (_items.Count <= 1) return;
      _mouseAccum += ZInput.GetMouseDelta().x;
      // The loops carry the remainder: a 130 px flick gives two steps with 20 px kept for the next
      // frame.
      while (_mouseAccum >= MouseStep) { _targetIndex += 1; _mouseAccum -= MouseStep; }
      while (_mouseAccum <= -MouseStep) { _targetIndex -= 1; _mouseAccum += MouseStep; }

      // scroll wheel: one slot per notch
      float wheel = BepInEx.UnityInput.Current.mouseScrollDelta.y;
      // Scrolling up moves the selection back one slot.
      if (wheel > 0.01f) _targetIndex -= 1;
      else if (wheel < -0.01f) _targetIndex += 1;
    }

    // ------------------------------------------------------------------ open/close

    private static void Open(Player p) {
      EnsureUI();
      // Alpha is zeroed before activating, so no frame shows the wheel at full opacity before the
      // fade-in.
      _group.alpha = 0f; // fade/scale in from this frame
      _root.SetActive(true);
      IsOpen = true;
      // Reopening during a fade-out cancels that fade.
      _closingAt = -1f;
      _openedAt = Now;
      _mouseAccum = 0f;
      _spinVelocity = 0f;
      _shownSelected = -1;
      _pickR = null;
      _pickL = null;

      // start on the item currently held in hand
      var hiddenR = VanillaAccess.HiddenRightItem(p);
      var hiddenL = VanillaAccess.HiddenLeftItem(p);
      // Falls back to the first slot when neither hidden item is on the wheel.
      _targetIndex = 0;
      for (int i = 0; i < _items.Count; i++) {
        if (_items[i] == hiddenR || _items[i] == hiddenL) { _targetIndex = i; break; }
      }
      // Starting 1.2 slots short lets SmoothDamp sweep the ring forward into place.
      _currentIndex = _targetIndex - 1.2f; // slots sweep in from just behind the pointer

      foreach (var slot in _slots) UnityEngine.Object.Destroy(slot.Root.gameObject);
      _slots.Clear();
      try {
        for (int i = 0; i < _items.Count; i++)
          _slots.Add(CreateSlot(i, _items[i], _items[i] == hiddenR || _items[i] == hiddenL));
      } catch (Exception e) {
        // never leave a half-built wheel open: abort, keep other mod features alive
        Plugin.Log.LogWarning($"Roda: falha ao montar os slots: {e.Message}");
        // _slots may hold a partial set here; IsOpen stays false, so the release path only acts as
        // a tap.
        IsOpen = false;
        _root.SetActive(false);
        return;
      }

      SetLabels(null);
      UpdatePicksLabel();
      _hint.text = _gamepad ? Loc.Get("wheel_hint_gamepad")
        : HolsterLogic.DualWieldInstalled ? Loc.Get("wheel_hint_dual") : Loc.Get("wheel_hint");
      // Runs once now so slots have positions before the first rendered frame.
      Animate();
    }

    private static void Close(bool instant) {
      // Already closed and not fading: nothing to do, and no swallow window is started.
      if (!IsOpen && _closingAt < 0f) return;
      IsOpen = false;
      // brief swallow after closing: pad blocks inventory input, mouse blocks clicks
      if (_gamepad) _swallowUntil = Now + StickRepeat;
      else _clickSwallowUntil = Now + 0.2f;
      if (instant || _root == null) { _closingAt = -1f; if (_root != null) _root.SetActive(false); return; }
      // A repeated Close keeps the first fade start rather than restarting the fade.
      if (_closingAt < 0f) _closingAt = Now;
    }

    private static void Animate() {
      if (_root == null) return;

      if (!IsOpen) {
        // Fades out over 0.10 s while shrinking from 1 to 0.9.
        float ot = Mathf.Clamp01((Now - _closingAt) / FadeOutTime);
        _group.alpha = 1f - ot;
        _content.localScale = Vector3.one * Mathf.Lerp(1f, 0.9f, UiUtil.EaseOutCubic(ot));
        if (ot >= 1f) { _closingAt = -1f; _root.SetActive(false); }
        return;
      }

      int n = _items.Count;
      // Also stops here after a failed slot build left _slots shorter than _items.
      if (n == 0 || _slots.Count != n) return;
      float t = Now - _openedAt;

      _group.alpha = UiUtil.EaseOutCubic(t / FadeInTime);
      _content.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, UiUtil.EaseOutBack(t / 0.224f));

      _currentIndex = Mathf.SmoothDamp(_currentIndex, _targetIndex, ref _spinVelocity,
        SpinSmooth, Mathf.Infinity, Dt);

      // Slots are evenly spread: six items sit 60° apart.
      float step = 360f / n;
      int sel = Selected;
      for (int i = 0; i < n; i++) {
        Slot s = _slots[i];

        // sweep from a point just behind the pointer (clockwise) into its slot, staggered
        float prog = (t - i * SlotStagger) / SlotInTime;
        float radius = RingRadius * UiUtil.EaseOutBack(prog);
        float alpha = UiUtil.EaseOutCubic(prog);

        // DeltaAngle wraps to -180..180 so the wheel loops; rel = 0 places the slot at 90°, the
        // top. With step 60 and _currentIndex 2, slot 0 gets rel 120 and sits at 210°.
        float rel = Mathf.DeltaAngle(0f, (_currentIndex - i) * step); // clockwise = slot shows at top
        float angle = (90f + rel) * Mathf.Deg2Rad;
        s.Root.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

        // near is 1 at the top and 0 from 150° away onward; it dims far slots to 35% alpha and
        // shrinks them to 0.82 scale.
        float near = 1f - Mathf.Clamp01(Mathf.Abs(rel) / 150f);
        s.Group.alpha = alpha * Mathf.Lerp(0.35f, 1f, near);

        // selection pop: eases toward 1 while selected, back to 0 otherwise
        float target = i == sel ? 1f : 0f;
        // Frame-rate independent approach: at 60 fps (Dt about 0.0167) each frame closes about 26%
        // of the gap, since 1 - exp(-0.3) is about 0.26.
        s.Pop = Mathf.Lerp(s.Pop, target, 1f - Mathf.Exp(-SelectSpring * Dt));

        float scale = Mathf.Lerp(0.82f, 1f, near) + s.Pop * 0.30f;
        s.Root.localScale = Vector3.one * scale * Mathf.Lerp(0.4f, 1f, alpha);
        s.Base.color = Color.Lerp(SlotBase, SlotBaseSelected, s.Pop);
        ItemDrop.ItemData item = _items[i];
        bool picked = item == _pickR || item == _pickL;
        // A picked rim stays mostly green when selected, blending only 35% toward gold.
        s.Rim.color = Color.Lerp(picked ? PickColor : (s.Holstered ? RimHolstered : RimIdle), Gold, s.Pop * (picked ? 0.35f : 1f));
        // side badge for picked slots: E = LEFT (off), D = RIGHT (main); blank otherwise
        string badgeText = item == _pickL ? "E" : item == _pickR ? "D" : "";
        // Assigns only on change so the text is not rewritten every frame.
        if (s.Badge.text != badgeText) s.Badge.text = badgeText;
        var glow = Gold;
        // selected slot glow pulses; the pop fades it away
        glow.a = 0.55f * s.Pop * (0.85f + 0.15f * Mathf.Sin(Now * 6f));
        s.Glow.color = glow;
      }

      // pointer bobs above the ring
      float bob = Mathf.Sin(Now * 5f) * 3f;
      // The pointer sits 243 px above the centre and bobs ±3 px.
      _pointer.anchoredPosition = new Vector2(0f, 243f + bob);

      // n > 0 is guaranteed above, so sel is a valid index; labels are rewritten only when the
      // selection changes, which also restarts the label pop.
      if (sel != _shownSelected) {
        _shownSelected = sel;
        _labelChangedAt = Now;
        SetLabels(_items[sel]);
      }

      // Over 0.16 s the label shrinks from 1.15 to 1 and fades from 0.2 to 1.
      float lt = Mathf.Clamp01((Now - _labelChangedAt) / LabelPopTime);
      _label.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.15f, 1f, UiUtil.EaseOutCubic(lt));
      _label.alpha = Mathf.Lerp(0.2f, 1f, UiUtil.EaseOutCubic(lt));
      _subLabel.alpha = _label.alpha * SubLabelColor.a;
      _picksLabel.alpha = _group.alpha;
    }

    private static void SetLabels(ItemDrop.ItemData item) {
      if (_label == null) return;
      if (item == null) { _label.text = ""; _subLabel.text = ""; return; }

      _label.text = ItemName(item);

      Player p = Player.m_localPlayer;
      bool holstered = p != null &&
        (item == VanillaAccess.HiddenRightItem(p) || item == VanillaAccess.HiddenLeftItem(p));
      _subLabel.text = KindName(item) + (holstered ? "  ·  " + Loc.Get("wheel_holstered") : "");
      // side-pick status is on its own line (picksLabel below)
    }

    private static string KindName(ItemDrop.ItemData item) {
      var shared = item.m_shared;
      // Staffs are checked first so they win over their item-type case.
      if (HolsterJoints.IsStaff(shared)) return Loc.Get("kind_staff");
      switch (shared.m_itemType) {
        // Bows and crossbows share the Bow type; the skill tells them apart.
        case ItemDrop.ItemData.ItemType.Bow: return shared.m_skillType == Skills.SkillType.Crossbows ? Loc.Get("kind_crossbow") : Loc.Get("kind_bow");
        case ItemDrop.ItemData.ItemType.Shield: return Loc.Get("kind_shield");
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return Loc.Get("kind_twohanded");
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
          return shared.m_skillType == Skills.SkillType.Spears ? Loc.Get("kind_spear") : (shared.m_skillType == Skills.SkillType.Knives ? Loc.Get("kind_knife") : Loc.Get("kind_onehanded"));
        case ItemDrop.ItemData.ItemType.Torch: return Loc.Get("kind_torch");
        case ItemDrop.ItemData.ItemType.Tool: return Loc.Get("kind_tool");
        default: return "";
      }
    }

    // ------------------------------------------------------------------ UI construction

    private sealed class Slot {
      public RectTransform Root;
      public CanvasGroup Group;
      public Image Glow, Base, Rim, Icon;
      public TMP_Text Badge;
      public float Pop;
      public bool Holstered;
    }

    private static Slot CreateSlot(int index, ItemDrop.ItemData item, bool holstered) {
      var go = new GameObject("Slot" + index, typeof(RectTransform));
      var rt = (RectTransform)go.transform;
      rt.SetParent(_ring, false);
      rt.sizeDelta = new Vector2(SlotSize, SlotSize);

      var s = new Slot { Root = rt, Group = go.AddComponent<CanvasGroup>(), Holstered = holstered };
      // Slots ignore raycasts so the wheel never catches clicks.
      s.Group.interactable = false;
      s.Group.blocksRaycasts = false;

      s.Glow = NewImage("Glow", rt, UiUtil.Glow(), SlotSize * 1.9f);
      s.Glow.color = Color.clear;
      s.Base = NewImage("Base", rt, UiUtil.Circle(128), SlotSize);
      s.Rim = NewImage("Rim", rt, UiUtil.Ring(), SlotSize + 6f);
      s.Icon = NewImage("Icon", rt, item.GetIcon(), IconSize);
      s.Icon.preserveAspect = true;
      // side badge in the lower-right corner (E = off hand, D = main hand)
      const float badgeOffset = SlotSize * 0.36f;
      s.Badge = NewText("Badge", rt, FindGameFont(), 22f, 14f, PickColor, new Vector2(badgeOffset, -badgeOffset), 34f, FontStyles.Bold);
      s.Badge.text = "";
      return s;
    }

    private static void EnsureUI() {
      // Built once and kept across scene loads; later opens reuse it.
      if (_root != null) return;
      _root = new GameObject("ValheimHolster_Wheel");
      UnityEngine.Object.DontDestroyOnLoad(_root);

      var canvas = _root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 500;
      var scaler = _root.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920f, 1080f);
      // Scale follows screen height only: at 1440 px high everything is 1440 / 1080 ≈ 1.33 times
      // larger.
      scaler.matchWidthOrHeight = 1f;

      _group = _root.AddComponent<CanvasGroup>();
      _group.interactable = false;
      _group.blocksRaycasts = false;

      _content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
      _content.SetParent(_root.transform, false);
      _content.sizeDelta = Vector2.zero;

      // soft warm-black glow behind the ring + the glass plate under the slots
      var bg = NewImage("Background", _content, UiUtil.Glow(), (RingRadius + SlotSize) * 2.4f);
      bg.color = BgCenter;
      var track = NewImage("Track", _content, UiUtil.Ring(), RingRadius * 2f + 4f);
      track.color = TrackColor;
      // Plate radius is 128 px, 5 px inside the slots' inner edge at 175 - 42 = 133 px.
      var plate = NewImage("Plate", _content, UiUtil.Circle(128), (RingRadius - 47f) * 2f);
      plate.color = PlateColor;

      _ring = (RectTransform)new GameObject("Ring", typeof(RectTransform)).transform;
      _ring.SetParent(_content, false);
      _ring.sizeDelta = Vector2.zero;

      // pointer flick at the top ("Selected") + bigger, readable labels (averia game font)
      var pointer = NewImage("Pointer", _content, UiUtil.Triangle(64), 26f);
      pointer.color = Gold;
      _pointer = pointer.rectTransform;

      TMP_FontAsset font = FindGameFont();
      float textWidth = 226f;
      _label = NewText("Label", _content, font, 24f, 14f, LabelColor,
        new Vector2(0f, 12), textWidth, FontStyles.Bold);
      _subLabel = NewText("SubLabel", _content, font, 15f, 12f, SubLabelColor,
        new Vector2(0f, -18), textWidth, FontStyles.Italic);
      _picksLabel = NewText("Picks", _content, font, 15f, 11f, PickColor,
        new Vector2(0f, -44), textWidth, FontStyles.Bold);
      _hint = NewText("Hint", _content, font, 15f, 11f, HintColor,
        new Vector2(0f, -251), 640f, FontStyles.Normal);

      // Built hidden; Open activates it.
      _root.SetActive(false);
    }

    private static TMP_Text NewText(string name, Transform parent, TMP_FontAsset font,
        float maxSize, float minSize, Color color, Vector2 pos, float width, FontStyles style) {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var rt = (RectTransform)go.transform;
      rt.sizeDelta = new Vector2(width, maxSize + 12f);
      rt.anchoredPosition = pos;

      go.SetActive(false); // font is assigned before the text component wakes up
      var t = go.AddComponent<TextMeshProUGUI>();
      if (font != null) t.font = font;
      go.SetActive(true);

      t.fontStyle = style;
      t.enableAutoSizing = true;
      t.fontSizeMax = maxSize;
      t.fontSizeMin = minSize;
      t.fontSize = maxSize;
      t.alignment = TextAlignmentOptions.Center;
      t.color = color;
      t.textWrappingMode = TextWrappingModes.NoWrap;
      t.overflowMode = TextOverflowModes.Ellipsis;
      t.raycastTarget = false;
      // Outline setup runs only on an active object, and any exception from it is swallowed.
      if (go.activeInHierarchy) { // outline only on a live object
        try { t.outlineWidth = 0.18f; t.outlineColor = new Color32(0, 0, 0, 220); }
        catch { }
      }
      return t;
    }

    /// <summary>A font is usable when it carries a few basic glyphs (failures to check count as usable).</summary>
    private static bool Usable(TMP_FontAsset f) {
      if (f == null) return false;
      try {
        const string probe = "Aaeom0";
        foreach (char c in probe) { if (!f.HasCharacter(c, true, true)) return false; }
        return true;
      } catch { return true; }
    }

    /// <summary>The game's own UI font: the font most used by the native Hud's text, else any
    /// Averia TMP font asset (Bold preferred).</summary>
    private static TMP_FontAsset _font;
    internal static TMP_FontAsset FindGameFont() {
      // Only a found font is cached; a null result repeats the search and the log line on every
      // call.
      if (_font != null) return _font;

      // 1) the native Hud's own TMP labels: the font the game itself uses on screen
      var votes = new Dictionary<TMP_FontAsset, int>();
      // Without a Hud, every loaded TMP text votes instead.
      var texts = Hud.instance != null
        ? Hud.instance.GetComponentsInChildren<TMP_Text>(true)
        : Resources.FindObjectsOfTypeAll<TMP_Text>();
      foreach (var t in texts) {
        if (t == null || t.font == null) continue;
        votes.TryGetValue(t.font, out int count); votes[t.font] = count + 1;
      }
      int best = -1;
      foreach (var kv in votes) {
        // The strict comparison keeps the first-seen font on a tie; fonts failing the glyph probe
        // never win.
        if (kv.Value <= best || !Usable(kv.Key)) continue;
        best = kv.Value; _font = kv.Key;
      }

      // 2) any Averia asset in the scene (prefer the Bold), same glyph check
      if (_font == null) {
        var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        foreach (var f in all) {
          if (f != null && f.name.ToLowerInvariant().Contains("averia")
              && f.name.ToLowerInvariant().Contains("bold") && Usable(f)) { _font = f; break; }
        }
        if (_font == null) {
          foreach (var f in all)
            if (f != null && f.name.ToLowerInvariant().Contains("averia") && Usable(f)) { _font = f; break; }
        }
      }
      Plugin.Log.LogInfo($"Roda: fonte {(_font != null ? _font.name : "padrão do TextMeshPro")}");
      return _font;
    }

    private static Image NewImage(string name, Transform parent, Sprite sprite, float size) {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var img = go.AddComponent<Image>();
      img.sprite = sprite;
      img.raycastTarget = false;
      img.rectTransform.sizeDelta = new Vector2(size, size);
      return img;
    }

  }
}
