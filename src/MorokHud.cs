/*
 * Hides selected HUD dialogs while Hide is on, using a Harmony prefix on the base
 * GuiDialog.OnRenderGUI and on every override declared by matching dialog types and their
 * ancestors. Init installs the base patch and hooks world events. A delayed scan after level
 * finalization patches overrides of the dialogs loaded by then. Leaving the world unpatches
 * everything and resets all static state. The prefix reads the shared hide flag and the target
 * cache on every render, so toggling Hide takes effect without repatching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;

namespace AlvoLor;

/// <summary>
/// Морок, скрытие HUD: пока Hide включён, OnRenderGUI у панелей состояния (хотбар, статбар,
/// жажда) пропускается. Патчим GuiDialog.OnRenderGUI и переопределения у загруженных диалогов;
/// после загрузки мира догоняем поздно созданные диалоги, на выходе из мира патчи снимаются.
/// </summary>
public static class MorokHud
{
    /// <summary>
    /// Harmony id used both for patching and for UnpatchAll, so only these patches are removed on
    /// world exit.
    /// </summary>
    private const string HarmonyId = "alvolor.morokhud";

    private static ICoreClientAPI capi;
    private static Harmony harmony;
    private static bool hide;
    private static bool scanned;
    /// <summary>
    /// Methods already patched, so a method reached from more than one dialog type gets a single
    /// prefix; Add returning false is the skip signal.
    /// </summary>
    private static readonly HashSet<MethodBase> patched = new();
    /// <summary>
    /// Per-type target decisions, negative ones included, kept until world exit.
    /// </summary>
    private static readonly Dictionary<Type, bool> isTarget = new();

    /// <summary>Включает/выключает скрытие; при включении догоняет патчи загруженных диалогов.</summary>
    public static bool Hide
    {
        get => hide;
        set
        {
            if (value)
            {
                // Scans when switching from off to on, or when no scan has run yet; switching on
                // again after a scan skips the reflection walk.
                if (!hide || !scanned) PatchLoaded();
            }
            hide = value;
        }
    }

    public static void Init(ICoreClientAPI api)
    {
        capi = api;
        try
        {
            harmony ??= new Harmony(HarmonyId);
            Patch(AccessTools.Method(typeof(GuiDialog), "OnRenderGUI", new[] { typeof(float) }));
            // The scan runs three seconds after level finalize, so dialogs created late in loading
            // are in LoadedGuis; the harmony check skips it if the world was left meanwhile.
            api.Event.LevelFinalize += () => api.Event.RegisterCallback(_ =>
            {
                if (harmony != null) PatchLoaded();
            }, 3000);
            api.Event.LeaveWorld += () =>
            {
                try { harmony?.UnpatchAll(HarmonyId); } catch { }
                harmony = null;
                // Clearing patched is required: after re-entry Init makes a new Harmony, and stale
                // entries would block every prefix from being reinstalled.
                patched.Clear(); isTarget.Clear();
                scanned = false;
                hide = false;
            };
        }
        catch (Exception e) { api.Logger.Error("[alvolor] морок, скрытие HUD: патч не лёг: {0}", e); }
    }

    private static void Patch(MethodBase m)
    {
        if (m == null || harmony == null || !patched.Add(m)) return;
        harmony.Patch(m, prefix: new HarmonyMethod(typeof(MorokHud), nameof(RenderPrefix)));
    }

    /// <summary>Патч OnRenderGUI у всех загруженных диалогов-целей и их базовых классов.</summary>
    private static void PatchLoaded()
    {
        scanned = true;
        try
        {
            foreach (GuiDialog gui in capi.Gui.LoadedGuis)
            {
                if (gui == null || !IsTarget(gui.GetType())) continue;
                // Walks up to, but not including, GuiDialog, because an override can be declared
                // at any intermediate level; GuiDialog itself was patched in Init.
                for (Type t = gui.GetType(); t != null && t != typeof(GuiDialog); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod("OnRenderGUI",
                        BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic,
                        null, new[] { typeof(float) }, null);
                    // DeclaredOnly returns only each level's own override; abstract declarations
                    // have no body to patch.
                    if (m != null && !m.IsAbstract) Patch(m);
                }
            }
        }
        catch (Exception e) { capi.Logger.Warning("[alvolor] морок, скрытие HUD: {0}", e.Message); }
    }

    /// <summary>Скрывается ли диалог: хотбар, статбар или панели жажды/гидратации (по имени
    /// типа или базового класса). Результат кэшируется, в том числе отказ.</summary>
    private static bool IsTarget(Type type)
    {
        if (isTarget.TryGetValue(type, out bool r)) return r;
        r = false;
        // Stops at the first matching name, so subclasses of a target count too; for example, a
        // type named ThirstBarHud matches through the case-insensitive Thirst substring.
        for (Type t = type; t != null && t != typeof(GuiDialog) && !r; t = t.BaseType)
        {
            string n = t.Name;
            r = n == "HudHotbar" || n == "HudStatbar"
                || n.IndexOf("Thirst", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Hydrat", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return isTarget[type] = r;
    }

    // Исключение в префиксе не должно гасить отрисовку: при сбое диалог рисуется как обычно.
    private static bool RenderPrefix(GuiDialog __instance)
    {
        // False skips the original render; true when hiding is off, the instance is null or the
        // dialog is not a target.
        try { return !hide || __instance == null || !IsTarget(__instance.GetType()); }
        catch { return true; }
    }
}
