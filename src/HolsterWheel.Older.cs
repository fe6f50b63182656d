using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimHolster
{
    // Wheel for choosing what to put away in the free hand. Hold the hide KEY (R), move
    // the mouse over a slot and release -> it's stowed. On BOTH hands with dual wield.
    // A quick tap of R still does the default action.
    // Opens without pausing -> you can test combat moves while it's open. Cancel with
    // the middle button (right button without dual wield) or gamepad B.
    internal static class HolsterWheel
    {
        /// <summary>
        /// Time of a released tap that is waiting out the double-tap window; -1 means none is
        /// pending. Tick fires the default action once the window passes with no second press.
        /// </summary>
        private static float _pendingTapAt = -1f;
        // After closing with the gamepad, swallow the input for a moment so the same
        // press isn't handled again right after.
        private static float _swallowUntil = -1f;

        // Hold started? And was it the second tap of a double tap?
        private static float _holdStart = -1f;
        /// <summary>
        /// Set on press when it falls inside the double-tap window after a pending tap; while true
        /// the wheel never opens, and the release empties both hands.
        /// </summary>
        private static bool _secondPress;
        // When the wheel opened and when it closed (fade out), for the animations.
        private static float _openedAt = -1f;
        private static float _closingAt = -1f;

        // Selections mirror the CURRENT layout (HolsterLogic.DualWieldInstalled), recomputed on open.
        private static List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Right and left picks are kept exclusive by ReadPickInput: picking an item for one hand
        /// removes it from the other, so one item never sits in both.
        /// </summary>
        private static ItemDrop.ItemData _pickR; // what stows in the right hand (dual wield only)
        private static ItemDrop.ItemData _pickL; // what stows in the left hand (dual wield only)
        // What is shown (entry animation) and what is the target. The mouse changes only the target.
        private static int _shownSelected = -1;
        /// <summary>
        /// Unbounded counter that mouse, scroll and stick move freely; Selected wraps it with Mod,
        /// so it may go negative or past the count.
        /// </summary>
        private static int _targetIndex;
        /// <summary>
        /// Animated ring position that chases _targetIndex through SmoothDamp; fractional values
        /// place slots between positions.
        /// </summary>
        private static float _currentIndex;
        private static float _spinVelocity;
        /// <summary>
        /// Leftover horizontal mouse travel below one MouseStep, kept so slow movement still adds
        /// up to a step.
        /// </summary>
        private static float _mouseAccum;
        // When the label last changed (pop animation), and the slots built for the current opening.
        private static float _labelChangedAt = -1f;
        private static readonly List<Slot> _slots = new List<Slot>();

        // UI objects, built on first open.
        private static GameObject _root;
        private static CanvasGroup _group;
        private static RectTransform _content;
        private static RectTransform _ring;
        private static RectTransform _pointer;
        private static TMP_Text _label;
        private static TMP_Text _subLabel;
        private static TMP_Text _picksLabel;
        private static TMP_Text _hint;
        private static TMP_FontAsset _font;

        public static bool Holding { get; private set; }
        public static bool IsOpen { get; private set; }
        // Gate for the hide handler: also swallows the move released right after
        // closing with a gamepad button (otherwise it equips/unequips the item).
        public static bool BlocksInput => IsOpen || Time.unscaledTime < _swallowUntil;

        // Normalized index of the highlighted slot (double modulo so negative numbers work too).
        private static int Selected => _items.Count == 0 ? -1 : Mod(_targetIndex, _items.Count);

        /// <summary>
        /// C# % keeps the sign of the dividend, so a second modulo is needed: Mod(-1, 5) gives (-1
        /// + 5) % 5 = 4.
        /// </summary>
        private static int Mod(int a, int n) => (a % n + n) % n;

        private static float Dt => Time.unscaledDeltaTime;
        private static float Now => Time.unscaledTime;

        // Layout
        private const float RingRadius = 175f;
        private const float SlotSize = 84f;
        private const float IconSize = 58f;
        /// <summary>
        /// Pixels of horizontal mouse travel per slot step; a 130 px move steps twice and leaves 20
        /// in _mouseAccum.
        /// </summary>
        private const float MouseStep = 55f;
        private const float SpinSmooth = 0.075f;

        // Animation timing
        private const float FadeInTime = 0.14f;
        private const float FadeOutTime = 0.10f;
        private const float SlotInTime = 0.22f;
        private const float SlotStagger = 0.03f;
        private const float SelectSpring = 18f;
        private const float LabelPopTime = 0.16f;

        // Colours
        private static readonly Color Gold = new Color(1f, 0.78f, 0.38f, 1f);
        private static readonly Color BgCenter = new Color(0f, 0f, 0f, 0.92f);
        private static readonly Color PlateColor = new Color(0.03f, 0.025f, 0.02f, 0.88f);
        private static readonly Color TrackColor = new Color(1f, 0.82f, 0.5f, 0.28f);
        private static readonly Color SlotBase = new Color(0.03f, 0.025f, 0.02f, 0.95f);
        private static readonly Color SlotBaseSelected = new Color(0.2f, 0.12f, 0.04f, 0.97f);
        private static readonly Color RimIdle = new Color(1f, 0.85f, 0.6f, 0.35f);
        private static readonly Color RimHolstered = new Color(0.55f, 0.8f, 1f, 0.6f);
        private static readonly Color LabelColor = new Color(1f, 0.92f, 0.75f, 1f);
        private static readonly Color SubLabelColor = new Color(0.8f, 0.74f, 0.62f, 0.85f);
        private static readonly Color PickColor = new Color(0.45f, 1f, 0.55f, 1f);
        private static readonly Color HintColor = new Color(0.8f, 0.74f, 0.62f, 0.7f);

        private class Slot
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Glow;
            public Image Base;
            public Image Rim;
            public Image Icon;
            public TMP_Text Badge;
            public float Pop;
            public bool Holstered;
        }

        public static void OnHideDown()
        {
            Holding = true;
            // Cleared here so a keyboard press that follows a gamepad session does not inherit
            // gamepad behaviour such as the swallow window.
            _gamepad = false;
            _holdStart = Now;
            // Typed as a keyboard/mouse tap (not gamepad): closes the double-tap cycle.
            _secondPress = _pendingTapAt >= 0f && Now - _pendingTapAt <= HolsterConfig.DoubleTapWindow.Value;
        }

        // Gamepad: the wheel is steered with the right stick or d-pad; no double tap or two-hand picks.
        private static bool _gamepad;
        private static bool _joyWheelUsed; // the hide press opened the wheel
        private static float _stickRepeatAt;
        private const float StickRepeat = 0.20f;

        public static void OnJoyHideDown()
        {
            Holding = true;
            _gamepad = true;
            _joyWheelUsed = false;
            _holdStart = Now;
            // Gamepad has no double tap, so a gamepad press never counts as the second tap.
            _secondPress = false;
        }

        // True once if the current gamepad hide press opened the wheel, so its release is consumed.
        public static bool ConsumeJoyRelease()
        {
            // Read-and-clear, so only the first call after the wheel opens reports true.
            bool used = _joyWheelUsed;
            _joyWheelUsed = false;
            return used;
        }

        // Ticked every frame. A pending single tap is resolved here once the double-tap window passes.
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // Closes the wheel if there is no player, it died, or the game menu or inventory is open.
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                // Drops a pending tap as well, so the default action is not fired late after a
                // menu closes or the player dies.
                Holding = false; _pendingTapAt = -1f; _secondPress = false;
                Close(instant: true);
                return;
            }

            // While open or fading out, animate on unscaled time.
            if (IsOpen || _closingAt >= 0f) Animate();

            // Single-tap window closed without a hold: a normal tap, does the default action.
            if (!Holding && _pendingTapAt >= 0f
                && Now - _pendingTapAt > HolsterConfig.DoubleTapWindow.Value)
            {
                // Cleared before TapHide so the tap runs only once even if the call reopens a new
                // hold.
                _pendingTapAt = -1f;
                HolsterLogic.TapHide(p);
            }

            if (!Holding) return;

            // Reads the button of the device that began the hold, so a keyboard press is never
            // released by a gamepad state and vice versa.
            bool down = _gamepad ? ZInput.GetButton("JoyHide") : ZInput.GetButton("Hide");
            if (down)
            {
                // Held long enough (and not the second press of a double tap) -> open the wheel.
                if (!IsOpen && !_secondPress && Now - _holdStart >= HolsterConfig.WheelHoldTime.Value)
                {
                    // The list is taken only when the wheel opens; Open and Animate assume _slots
                    // match it one to one.
                    _items = HolsterLogic.WheelItems(p);
                    // Nothing eligible: the wheel doesn't open.
                    if (_items.Count > 0)
                    {
                        Open(p);
                        // Marks the release to be consumed by ConsumeJoyRelease, so the vanilla
                        // gamepad hide does not also run.
                        if (_gamepad) _joyWheelUsed = true;
                    }
                }

                if (IsOpen && _gamepad)
                {
                    if (ZInput.GetButtonDown("JoyButtonB"))
                    {
                        Holding = false;
                        Close(instant: false);
                        return;
                    }
                    ReadStickInput();
                }
                else if (IsOpen)
                {
                    bool dual = HolsterLogic.DualWieldInstalled;
                    // Middle click = cancel, because right click equips on the right hand.
                    if (UnityInput.Current.GetMouseButtonDown(2) || (!dual && UnityInput.Current.GetMouseButtonDown(1)))
                    {
                        Holding = false;
                        Close(instant: false);
                        return;
                    }
                    // Dual wield: each click assigns a hand (toggle). Mono: hovering over a slot and releasing stows.
                    if (dual) ReadPickInput();
                    // Mouse movement and scroll turn the ring.
                    ReadSpinInput();
                }
                // While held, nothing is stowed; the action happens only on release below.
                return;
            }

            // Key/button released -> stow the highlighted item, or do the default action.
            Holding = false;
            if (IsOpen)
            {
                // Selection and picks are read before Close, because the next Open resets the
                // picks.
                int selIdx = Selected;
                ItemDrop.ItemData chosen = selIdx >= 0 ? _items[selIdx] : null;
                // Hand picks win over the highlighted slot: with any pick set, only EquipHands
                // runs.
                var pickR = _pickR; var pickL = _pickL;
                Close(instant: false); // Start the fade; Animate completes.

                if (pickR != null || pickL != null)
                {
                    HolsterLogic.EquipHands(p, pickR, pickL);
                }
                else if (chosen != null && !chosen.m_equipped
                         && !p.InAttack() && !p.InDodge())
                {
                    // Mono: equip = stow one hand, and the other hand re-equips automatically.
                    p.EquipItem(chosen, true);
                }
            }
            else if (!_gamepad)
            {
                // Short tap: the second tap of a double tap empties both hands.
                if (_secondPress)
                {
                    _secondPress = false;
                    _pendingTapAt = -1f;
                    HolsterLogic.EmptyHands(p);
                    return;
                }
                // Something in hand: wait out the window for a second tap.
                if (HolsterConfig.DoubleTapEmpty.Value
                    && (VanillaAccess.RightItem(p) != null || VanillaAccess.LeftItem(p) != null))
                {
                    // Tick fires TapHide if no second press arrives within DoubleTapWindow.
                    _pendingTapAt = Now;
                }
                else
                {
                    HolsterLogic.TapHide(p);
                }
            }
        }

        // Dual wield: left click picks the highlighted item for the left hand (E), right click for the right hand (D).
        private static void ReadPickInput()
        {
            int idx = Selected;
            // Selected is -1 only when the list is empty.
            if (idx < 0) return;
            var item = _items[idx];
            if (UnityInput.Current.GetMouseButtonDown(0))
            {
                // Left click: clears the pick if it is already the left one, else moves the item to the left hand.
                if (_pickL == item) _pickL = null;
                else { _pickL = item; if (_pickR == item) _pickR = null; }
                UpdatePicksLabel();
            }
            if (UnityInput.Current.GetMouseButtonDown(1))
            {
                // Right click: the same for the right hand.
                if (_pickR == item) _pickR = null;
                else { _pickR = item; if (_pickL == item) _pickL = null; }
                UpdatePicksLabel();
            }
        }

        // Name as it appears in the inventory (raw token when there is no localization).
        private static string ItemName(ItemDrop.ItemData item)
            => Localization.instance == null
                ? item.m_shared.m_name
                : Localization.instance.Localize(item.m_shared.m_name);

        private static void UpdatePicksLabel()
        {
            if (_picksLabel == null) return;
            string l = _pickL != null ? ItemName(_pickL) : "—";
            string r = _pickR != null ? ItemName(_pickR) : "—";
            // Stays empty with no picks, so the line is hidden until the first click.
            _picksLabel.text = (_pickL == null && _pickR == null) ? "" : $"E: {l}   ·   D: {r}";
        }

        // Right stick (horizontal axis) or d-pad steps the selection, repeating while held.
        private static void ReadStickInput()
        {
            // With zero or one item there is nothing to step through.
            if (_items.Count <= 1) return;
            float x = ZInput.GetJoyRightStickX();
            // Inside the 0.15 dead zone the d-pad takes over, giving a full ±1 step.
            if (Mathf.Abs(x) < 0.15f)
                x = ZInput.GetButton("JoyDPadRight") ? 1f : ZInput.GetButton("JoyDPadLeft") ? -1f : 0f;

            // Resetting to 0 marks the next push as a fresh one, which earns the longer first
            // delay.
            if (Mathf.Abs(x) < 0.5f) { _stickRepeatAt = 0f; return; }
            if (Now < _stickRepeatAt) return;

            if (x > 0f) _targetIndex++; else _targetIndex--;
            // The first step after a fresh push waits 0.32 s, later ones 0.20 s, so a short flick
            // moves just one slot.
            _stickRepeatAt = Now + (_stickRepeatAt == 0f ? StickRepeat + 0.12f : StickRepeat);
        }

        // Mouse: horizontal movement steps the ring; scroll up = previous slot, down = next.
        private static void ReadSpinInput()
        {
            if (_items.Count <= 1) return;
            // Raw mouse delta (locked pointer) turns the wheel; 55px per slot.
            _mouseAccum += ZInput.GetMouseDelta().x;
            // Loops so a large delta in one frame steps several slots, not just one.
            while (_mouseAccum >= MouseStep) { _targetIndex++; _mouseAccum -= MouseStep; }
            while (_mouseAccum <= -MouseStep) { _targetIndex--; _mouseAccum += MouseStep; }

            float d = UnityInput.Current.mouseScrollDelta.y;
            // Scroll up steps back and scroll down steps forward; deltas under 0.01 are ignored.
            if (d > 0.01f) _targetIndex--;
            else if (d < -0.01f) _targetIndex++;
        }

        // ------------------------------------------------------------------
        // Open / close
        // ------------------------------------------------------------------

        private static void Open(Player p)
        {
            EnsureUI();
            // Alpha is zeroed before the root activates, so the first frame does not flash at full
            // opacity.
            _group.alpha = 0f;
            _root.SetActive(true);
            IsOpen = true;
            _closingAt = -1f;
            _openedAt = Now;
            _mouseAccum = 0f;
            _spinVelocity = 0f;
            _shownSelected = -1;
            _pickR = _pickL = null;

            var curR = VanillaAccess.HiddenRightItem(p);
            var curL = VanillaAccess.HiddenLeftItem(p);
            // Opens on the first slot whose item is already holstered in either hand, else on slot
            // 0.
            _targetIndex = 0;
            for (int i = 0; i < _items.Count; i++)
                if (_items[i] == curR || _items[i] == curL) { _targetIndex = i; break; }
            // Starting 1.2 slots behind makes SmoothDamp spin the ring into place as it opens.
            _currentIndex = _targetIndex - 1.2f; // starts rotated and falls into place

            // Slots are rebuilt on every open because the item list and count can change between
            // openings.
            foreach (var s in _slots) Object.Destroy(s.Root.gameObject);
            _slots.Clear();
            try
            {
                for (int i = 0; i < _items.Count; i++)
                    _slots.Add(CreateSlot(i, _items[i], _items[i] == curR || _items[i] == curL));
            }
            catch (System.Exception e)
            {
                // If building the slots fails, close again so the wheel doesn't stay
                // half-open and keep blocking the hide input (BlocksInput).
                Plugin.Log.LogWarning($"Roda: falha ao montar os slots: {e.Message}");
                // Building can fail midway, so _slots may be shorter than _items; Animate skips
                // frames where the counts differ.
                IsOpen = false; _root.SetActive(false);
                return;
            }

            SetLabels(null);
            UpdatePicksLabel();
            _hint.text = _gamepad
                ? Loc.T("Right stick: spin   ·   release to equip   ·   B: cancel",
                        "Analógico direito: girar   ·   solte pra equipar   ·   B: cancelar")
                : HolsterLogic.DualWieldInstalled
                    ? Loc.T("Left click: left hand   ·   right click: right hand   ·   middle: cancel",
                            "Clique esq.: mão esquerda   ·   dir.: mão direita   ·   meio: cancelar")
                    : Loc.T("Release R to equip   ·   right click: cancel",
                            "Solte o R pra equipar   ·   botão direito: cancelar");
            // Runs once at once so slots are placed before the first frame draws.
            Animate();
        }

        private static void Close(bool instant)
        {
            // Does nothing when already closed and not fading out, so repeated calls leave the
            // swallow time alone.
            if (!IsOpen && _closingAt < 0f) return;
            IsOpen = false;
            // Gamepad: swallow input briefly so the same press isn't handled again (BlocksInput).
            if (_gamepad) _swallowUntil = Now + StickRepeat;
            if (instant || _root == null)
            {
                _closingAt = -1f;
                if (_root != null) _root.SetActive(false);
            }
            else if (_closingAt < 0f)
            {
                _closingAt = Now; // Animate fades and deactivates at the end
            }
        }

        // ------------------------------------------------------------------
        // Animation, on unscaled time.
        // ------------------------------------------------------------------

        private static void Animate()
        {
            if (_root == null) return;

            if (!IsOpen)
            {
                // Fade-out and reduction at close time.
                float t = Mathf.Clamp01((Now - _closingAt) / FadeOutTime);
                _group.alpha = 1f - t;
                _content.localScale = Vector3.one * Mathf.Lerp(1f, 0.9f, UiUtil.EaseOutCubic(t));
                if (t >= 1f)
                {
                    _closingAt = -1f;
                    _root.SetActive(false);
                }
                return;
            }

            int count = _items.Count;
            // Guards against a failed slot build, where _items and _slots differ in length.
            if (count == 0 || _slots.Count != count) return;

            float age = Now - _openedAt;

            // Fade-in and "blooming" of the whole wheel.
            _group.alpha = UiUtil.EaseOutCubic(age / FadeInTime);
            _content.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f,
                UiUtil.EaseOutBack(age / 0.224f));

            // Wheel spin: smooth damp toward the selection.
            _currentIndex = Mathf.SmoothDamp(_currentIndex, _targetIndex, ref _spinVelocity,
                SpinSmooth, float.PositiveInfinity, Dt);

            float stepAngle = 360f / count;
            int sel = Selected;

            for (int i = 0; i < count; i++)
            {
                var s = _slots[i];

                // Entry: bounce in along the ring, one slot at a time.
                float enter = (age - i * SlotStagger) / SlotInTime;
                float enterT = UiUtil.EaseOutBack(enter);
                float enterA = UiUtil.EaseOutCubic(enter);

                // Position on the ring: 0 = top, clockwise. Offset = straight distance to the
                // selected slot, so the top one is always the selected one.
                float offset = Mathf.DeltaAngle(0f, (_currentIndex - i) * stepAngle);
                float ang = (90f + offset) * Mathf.Deg2Rad; // 90 degrees = top of the ring
                float radius = RingRadius * enterT;
                s.Root.anchoredPosition = new Vector2(
                    Mathf.Cos(ang) * radius,
                    Mathf.Sin(ang) * radius);

                // Depth: neighbours shrink and dim depending on how far they are from the top.
                float closeness = 1f - Mathf.Clamp01(Mathf.Abs(offset) / 150f);

                s.Group.alpha = enterA * Mathf.Lerp(0.35f, 1f, closeness);
                float targetPop = i == sel ? 1f : 0f;
                // Frame-rate independent spring: each frame closes the fraction 1 - e^(-18·dt) of
                // the gap to the target.
                s.Pop = Mathf.Lerp(s.Pop, targetPop, 1f - Mathf.Exp(-SelectSpring * Dt));
                float scale = Mathf.Lerp(0.82f, 1f, closeness) + s.Pop * 0.30f;
                s.Root.localScale = Vector3.one * scale * Mathf.Lerp(0.4f, 1f, enterA);

                s.Base.color = Color.Lerp(SlotBase, SlotBaseSelected, s.Pop);
                var itemI = _items[i];
                bool picked = itemI == _pickR || itemI == _pickL;
                // A picked slot keeps most of its green rim when selected, blending only 35%
                // toward gold.
                s.Rim.color = Color.Lerp(picked ? PickColor : (s.Holstered ? RimHolstered : RimIdle), Gold,
                    s.Pop * (picked ? 0.35f : 1f));
                // Dual wield: E/D badge = which hand the item is picked for.
                string badge = itemI == _pickL ? "E" : (itemI == _pickR ? "D" : "");
                // Only assigns when it changes, to avoid rebuilding the text mesh every frame.
                if (s.Badge.text != badge) s.Badge.text = badge;

                var g = Gold;
                g.a = 0.55f * s.Pop * (0.85f + 0.15f * Mathf.Sin(Now * 6f));
                s.Glow.color = g;
            }

            // Pointer pulses gently.
            float pulse = Mathf.Sin(Now * 5f) * 3f;
            _pointer.anchoredPosition = new Vector2(0f, RingRadius + 68f + pulse);

            // Selection change swaps the name with a little pop.
            if (sel != _shownSelected)
            {
                _shownSelected = sel;
                _labelChangedAt = Now;
                // sel is valid here because count > 0 was checked above.
                SetLabels(_items[sel]);
            }
            float lt = Mathf.Clamp01((Now - _labelChangedAt) / LabelPopTime);
            float labelAlpha = UiUtil.EaseOutCubic(lt);
            float labelScale = Mathf.Lerp(1.15f, 1f, labelAlpha);
            _label.rectTransform.localScale = Vector3.one * labelScale;
            // Uses StickRepeat (0.2) as the starting label alpha when the label changes.
            _label.alpha = Mathf.Lerp(StickRepeat, 1f, labelAlpha);
            _subLabel.alpha = _label.alpha * SubLabelColor.a;
            _picksLabel.alpha = _group.alpha;
        }

        private static void SetLabels(ItemDrop.ItemData item)
        {
            if (_label == null) return;
            if (item == null) { _label.text = ""; _subLabel.text = ""; return; }
            _label.text = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            var hp = Player.m_localPlayer;
            // Reads the hidden items fresh, so the "holstered" tag reflects the state at selection
            // time.
            bool stowedHere = hp != null && (item == VanillaAccess.HiddenRightItem(hp) || item == VanillaAccess.HiddenLeftItem(hp));
            _subLabel.text = KindName(item) + (stowedHere ? Loc.T("  ·  holstered", "  ·  guardada") : "");
        }

        // Category of the item (what it is to the player). Empty = no label.
        private static string KindName(ItemDrop.ItemData item)
        {
            var s = item.m_shared;
            // The staff check runs first, so a staff of any item type reads as Staff.
            if (HolsterJoints.IsStaff(s)) return Loc.T("Staff", "Cajado");
            return s.m_itemType switch
            {
                ItemDrop.ItemData.ItemType.Bow => s.m_skillType == Skills.SkillType.Crossbows
                    ? Loc.T("Crossbow", "Besta") : Loc.T("Bow", "Arco"),
                ItemDrop.ItemData.ItemType.Shield => Loc.T("Shield", "Escudo"),
                ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => Loc.T("Two-handed", "Duas mãos"),
                ItemDrop.ItemData.ItemType.OneHandedWeapon =>
                    s.m_skillType == Skills.SkillType.Spears ? Loc.T("Spear", "Lança")
                    : s.m_skillType == Skills.SkillType.Knives ? Loc.T("Knife", "Faca")
                    : Loc.T("One-handed", "Uma mão"),
                ItemDrop.ItemData.ItemType.Torch => Loc.T("Torch", "Tocha"),
                ItemDrop.ItemData.ItemType.Tool => Loc.T("Tool", "Ferramenta"),
                _ => "",
            };
        }

        // ------------------------------------------------------------------
        // Building the UI (on demand)
        // ------------------------------------------------------------------

        private static Slot CreateSlot(int index, ItemDrop.ItemData item, bool holstered)
        {
            // A tiny object per slot: makes repositioning and scaling straightforward.
            var slotGo = new GameObject("Slot" + index, typeof(RectTransform));
            var root = (RectTransform)slotGo.transform;
            root.SetParent(_ring, false);
            root.sizeDelta = new Vector2(SlotSize, SlotSize);

            var s = new Slot
            {
                Root = root,
                Group = slotGo.AddComponent<CanvasGroup>(),
                Holstered = holstered,
            };
            s.Group.interactable = false;
            s.Group.blocksRaycasts = false;

            s.Glow = NewImage("Glow", root, UiUtil.Glow(128), SlotSize * 1.9f);
            s.Glow.color = Color.clear;
            s.Base = NewImage("Base", root, UiUtil.Circle(128), SlotSize);
            s.Rim = NewImage("Rim", root, UiUtil.Ring(256, 0.06f), 90f);
            // Icon is a child of the slot, so the slot's scale and alpha apply to it.
            s.Icon = NewImage("Icon", root, item.GetIcon(), IconSize);
            s.Icon.preserveAspect = true;
            // Dual-wield E/D badge: the hand this entry is picked for.
            s.Badge = NewText("Badge", root, FindGameFont(), 22f, 14f, PickColor,
                new Vector2(SlotSize * 0.36f, -SlotSize * 0.36f), 34f, FontStyles.Bold);
            s.Badge.text = "";
            return s;
        }

        private static void EnsureUI()
        {
            if (_root != null) return;

            _root = new GameObject("ValheimHolster_Wheel");
            // Kept across scene loads, so EnsureUI builds the UI only once per session.
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sort order draws the wheel above the game's overlay canvases.
            canvas.sortingOrder = 500;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f; // vertical scaling, nothing stretches on wide screens

            _group = _root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            // The wheel takes no clicks, so mouse buttons still reach the game while it is open.
            _group.blocksRaycasts = false;

            _content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
            _content.SetParent(_root.transform, false);
            _content.sizeDelta = Vector2.zero;

            // Background spans the ring plus one slot on each side, plus 20%: (175 + 84) × 2 × 1.2
            // ≈ 622.
            var bg = NewImage("Background", _content, UiUtil.Glow(128), (RingRadius + SlotSize) * 2f * 1.2f);
            bg.color = BgCenter;
            var track = NewImage("Track", _content, UiUtil.Ring(256, 0.06f), RingRadius * 2f + 4f);
            track.color = TrackColor;
            var plate = NewImage("Plate", _content, UiUtil.Circle(128), 256f);
            plate.color = PlateColor;

            _ring = (RectTransform)new GameObject("Ring", typeof(RectTransform)).transform;
            _ring.SetParent(_content, false);
            _ring.sizeDelta = Vector2.zero;

            var pointer = NewImage("Pointer", _content, UiUtil.Triangle(64), 26f);
            pointer.color = Gold;
            _pointer = pointer.rectTransform;

            // Texts in the game's own font (Averia) so everything matches the inventory UI,
            // found at runtime among the loaded font assets or the HUD's texts.
            var font = FindGameFont();
            float w = 226f;
            _label    = NewText("Label",    _content, font, 24f, 14f, LabelColor,    new Vector2(0f, 12f),  w, FontStyles.Bold);
            _subLabel = NewText("SubLabel", _content, font, 15f, 12f, SubLabelColor, new Vector2(0f, -18f), w, FontStyles.Italic);
            _picksLabel = NewText("Picks", _content, font, 15f, 11f, PickColor,       new Vector2(0f, -44f), w, FontStyles.Bold);
            _hint     = NewText("Hint",     _content, font, 15f, 11f, HintColor,     new Vector2(0f, -251f), 640f, FontStyles.Normal);

            _root.SetActive(false);
        }

        // enableAutoSizing only shrinks BELOW FontSizeMax (largest that fits), as in the vanilla HUD.
        private static TMP_Text NewText(string name, Transform parent, TMP_FontAsset font,
            float maxSize, float minSize, Color color, Vector2 pos, float width, FontStyles style)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Height is the largest font size plus 12 of padding; auto sizing shrinks the text
            // toward minSize to fit the width.
            rt.sizeDelta = new Vector2(width, maxSize + 12f);
            rt.anchoredPosition = pos;
            go.SetActive(false); // TMP loads font and shader on its first activation; assign before that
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
            // Setting the outline can throw on some material setups; the text then simply has no
            // outline.
            if (go.activeInHierarchy) // outline only on an active object
            {
                try
                {
                    t.outlineWidth = 0.18f;
                    t.outlineColor = new Color32(0, 0, 0, 220);
                }
                catch { /* no outline then */ }
            }
            return t;
        }

        // The game's own font: an Averia font asset (bold first), else the font most used
        // by the HUD's texts (texts without a font are skipped).
        private static TMP_FontAsset FindGameFont()
        {
            // Result is cached; the scans below run only until a font is found.
            if (_font != null) return _font;

            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (var f in all)
                if (f != null && f.name.ToLowerInvariant().Contains("averia")
                    && f.name.ToLowerInvariant().Contains("bold"))
                    return _font = f;
            foreach (var f in all)
                if (f != null && f.name.ToLowerInvariant().Contains("averia")) return _font = f;

            // Fallback: the font that dominates the HUD instances.
            var votes = new Dictionary<TMP_FontAsset, int>();
            var texts = Hud.instance != null
                ? Hud.instance.GetComponentsInChildren<TMP_Text>(true)
                : Resources.FindObjectsOfTypeAll<TMP_Text>();
            foreach (var t in texts)
            {
                // The fallback counts the HUD's texts when the HUD exists, else every loaded
                // TMP_Text, and ignores those without a font.
                if (t == null || t.font == null) continue;
                votes.TryGetValue(t.font, out int cnt);
                votes[t.font] = cnt + 1;
            }
            int best = -1;
            foreach (var kv in votes)
                if (kv.Value > best) { best = kv.Value; _font = kv.Key; }

            if (HolsterConfig.DebugLog.Value)
                Plugin.Log.LogInfo($"Roda: fonte {(_font != null ? _font.name : "NENHUMA")}");
            return _font;
        }

        // Image with its own RectTransform and no automatic layout.
        private static Image NewImage(string name, Transform parent, Sprite sprite, float size)
        {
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
