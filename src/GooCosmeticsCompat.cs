/*
 * Optional bridge to a cosmetics plugin, found by its GUID and reached only through reflection.
 * Init looks up every type, field, property and method it needs, and marks the bridge available
 * only if all of them are found; otherwise it logs one warning, and callers fall back to plain
 * item visuals. For each extra-holster entry, AttachItem builds the plugin's render context and
 * stores it in the plugin's static Current field for the length of the game's attach call, then
 * restores the previous value. Raw and ExtraHolsterCodec both use MaxAppearanceLength as the cap
 * on stored appearance text.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster {
  internal static class GooCosmeticsCompat {
    internal const string Guid = "gnls.GooCosmetics";
    internal const string ItemKey = "gnls.GooCosmetics.illusion.v1";
    /// <summary>
    /// The cap is in characters. Longer values are treated as absent here and in ExtraHolsterCodec.
    /// </summary>
    internal const int MaxAppearanceLength = 2100;
    private static Type _contextType;
    private static FieldInfo _current;
    private static FieldInfo _contextVisual;
    private static FieldInfo _contextHash;
    private static FieldInfo _contextAppearance;
    private static FieldInfo _contextDonor;
    private static FieldInfo _hidden;
    private static FieldInfo _kind;
    private static FieldInfo _revision;
    private static FieldInfo _seeOthers;
    private static System.Reflection.PropertyInfo _ready;
    private static System.Reflection.PropertyInfo _noLook;
    private static System.Reflection.MethodInfo _resolve;
    private static System.Reflection.MethodInfo _classify;
    private static System.Reflection.MethodInfo _equipment;
    private static bool _available;
    private static bool _warned;
    internal static void Init() {
      // State is reset first, so each Init starts out unavailable and may log its warning again.
      _available = false;
      _current = null;
      _warned = false;
      PluginInfo info;
      if (
        !Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null
      ) {
        return;
      }
      try {
        Type pluginType = info.Instance.GetType();
        Assembly assembly = pluginType.Assembly;
        Type visualsType = assembly.GetType("GooCosmetics.Visuals", throwOnError: true);
        Type appearanceType = assembly.GetType("GooCosmetics.Appearance", throwOnError: true);
        _contextType = assembly.GetType("GooCosmetics.Visuals+RenderContext", throwOnError: true);
        _current = Required(
          AccessTools.Field(visualsType, "Current")
        );
        // Current must have exactly the context type, because AttachItem writes instances of
        // _contextType into it.
        if (_current.FieldType != _contextType) {
          throw new MissingMemberException(
            "Goo render context changed."
          );
        }
        _contextVisual = Required(
          AccessTools.Field(_contextType, "Visual")
        );
        _contextHash = Required(
          AccessTools.Field(_contextType, "OriginalHash")
        );
        _contextAppearance = Required(
          AccessTools.Field(_contextType, "Appearance")
        );
        _contextDonor = Required(
          AccessTools.Field(_contextType, "Donor")
        );
        _hidden = Required(AccessTools.Field(appearanceType, "Hidden"));
        _revision = Required(
          AccessTools.Field(pluginType, "VisualRevision")
        );
        _seeOthers = Required(
          AccessTools.Field(pluginType, "SeeOthers")
        );
        _ready = Required(
          AccessTools.Property(
            assembly.GetType(
              "GooCosmetics.Features",
              throwOnError: true
            ), "EquipmentReady"
          )
        );
        _noLook = Required(
          AccessTools.Property(visualsType, "NoLookPrefab")
        );
        _resolve = Required(
          AccessTools.Method(
            assembly.GetType(
              "GooCosmetics.Illusions",
              throwOnError: true
            ), "TryResolve",
            new Type[] {
              typeof(string), typeof(int),
              appearanceType.MakeByRefType(), typeof(GameObject).MakeByRefType()
            }
          )
        );
        _classify = Required(
          AccessTools.Method(
            assembly.GetType(
              "GooCosmetics.Classification",
              throwOnError: true
            ), "Of",
            new Type[] { typeof(GameObject) }
          )
        );
        // Kind is read from the type that Classification.Of returns, and its field type becomes
        // the second parameter type for the Equipment lookup. These lookups therefore have to run
        // in this order.
        _kind = Required(
          AccessTools.Field(
            _classify.ReturnType, "Kind"
          )
        );
        _equipment = Required(
          AccessTools.Method(
            assembly.GetType(
              "GooCosmetics.VisualCapabilities",
              throwOnError: true
            ), "Equipment",
            new Type[] { typeof(GameObject), _kind.FieldType }
          )
        );
        // Reached only when every Required call found its member.
        _available = true;
        Plugin.Log.LogInfo(
          "GooCosmetics extra-holster appearance compatibility enabled."
        );
      } catch (Exception error) {
        // _available is still false here, so AttachItem and VisualRevision take their fallback
        // paths.
        _current = null;
        Warn(error);
      }
    }

    /// <summary>
    /// Turns a null from AccessTools into an exception, so the single catch in Init handles every
    /// missing member.
    /// </summary>
    private static T Required<T>(T member) where T : System.Reflection.MemberInfo {
      return member == null ? throw new MissingMemberException("Unsupported GooCosmetics appearance API.") : member;
    }

    private static void Warn(Exception error) {
      if (_warned) {
        return;
      }
      // Logs at most once between Init calls. It prefers the inner exception's message, because
      // reflection invocation wraps the real error.
      _warned = true;
      Plugin.Log.LogWarning("GooCosmetics holster appearance unavailable; using base item visuals: " + (error.InnerException?.Message ?? error.Message));
    }
    /// <summary>
    /// Returns "" for a null item, missing custom data, no entry under ItemKey, or text longer than
    /// MaxAppearanceLength.
    /// </summary>
    internal static string Raw(ItemDrop.ItemData item) {
      string result;
      return item?.m_customData != null
        && item.m_customData.TryGetValue(ItemKey, out result)
        && result != null
        && result.Length <= MaxAppearanceLength
        ? result
        : "";
    }
    /// <summary>
    /// Yields 0 whenever the bridge is unavailable or the read fails.
    /// </summary>
    internal static int VisualRevision {
      get {
        if (!_available) {
          return 0;
        }
        try {
          return (int)_revision.GetValue(null);
        } catch (Exception error) {
          Warn(error);
          return 0;
        }
      }
    }

    /// <summary>
    /// Non-player visuals never get the cosmetic, while the local player and anything shown in the
    /// main menu always do. Other players get it only when the plugin's SeeOthers field holds a
    /// boolean config entry set to true.
    /// </summary>
    private static bool ShowFor(VisEquipment visual) {
      if (!visual.m_isPlayer) {
        return false;
      }
      if (
        visual.m_playerComponent != null
        && (visual.m_playerComponent == Player.m_localPlayer || MenuHelper.InMainMenu)
      ) {
        return true;
      }
      return _seeOthers.GetValue(null) is ConfigEntry<bool> y && y.Value;
    }

    /// <summary>
    /// Returns null, meaning no cosmetic, when the entry has no usable appearance, when the plugin
    /// reports equipment as not ready, or when ShowFor declines.
    /// </summary>
    private static object Context(VisEquipment visual, ExtraEntry entry) {
      if (
        string.IsNullOrEmpty(entry.Appearance)
        || entry.Appearance.Length > MaxAppearanceLength
        || !(bool)_ready.GetValue(null)
        || !ShowFor(visual)
      ) {
        return null;
      }
      // The last two parameters of TryResolve are by-ref, so their results are read back from
      // args[2] and args[3] after Invoke.
      object[] args = new object[]
        { entry.Appearance, entry.Hash, null, null };
      if (!(bool)_resolve.Invoke(null, args)) {
        return null;
      }
      object appearance = args[2];
      GameObject donor = args[3] as GameObject;
      if (appearance == null || donor == null) {
        return null;
      }
      // A hidden appearance swaps the donor for the plugin's NoLookPrefab. Otherwise the donor
      // must be classified as a kind that Equipment accepts.
      if ((bool)_hidden.GetValue(appearance)) {
        donor = (GameObject)_noLook.GetValue(null);
      } else {
        object kind = _classify.Invoke(null, new object[] { donor });
        if (
          kind == null
          || !(bool)_equipment.Invoke(
            null, new object[] { donor, _kind.GetValue(kind) }
          )
        ) {
          return null;
        }
      }
      // Passing true allows a nonpublic constructor.
      object context = Activator.CreateInstance(_contextType, true);
      _contextVisual.SetValue(context, visual);
      _contextHash.SetValue(context, entry.Hash);
      _contextAppearance.SetValue(context, appearance);
      _contextDonor.SetValue(context, donor);
      return context;
    }
    internal static GameObject AttachItem(
      VisEquipment visual,
      ExtraEntry entry, Transform joint
    ) {
      // Without the bridge, the base item is attached through the same call used below.
      if (!_available) {
        return VanillaAccess.AttachItem(
          visual, entry.Hash,
          entry.Variant, entry.Quality, joint
        );
      }
      object previous = _current.GetValue(
        null
      );
      try {
        // Current is cleared before Context runs, so if Context throws, the attach runs with
        // Current null instead of a context that was already set.
        _current.SetValue(null, null);
        try {
          _current.SetValue(null, Context(visual, entry));
        } catch (Exception error) {
          Warn(error);
        }
        return VanillaAccess.AttachItem(
          visual, entry.Hash,
          entry.Variant, entry.Quality, joint
        );
      } finally {
        // Restoring in finally puts back the caller's context even when the attach throws.
        _current.SetValue(null, previous);
      }
    }
  }
}
