/*
 * Registers extra additive player animations for brewing and related actions in the client
 * properties of player entities. The static table All is built once from factory helpers that
 * weight bones by group. Ensure copies each entry into an entity's two lookup maps only when its
 * code is absent, so existing definitions are never replaced. EnsureAll does this for every online
 * player and can be repeated, because codes that are already registered are skipped.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace AlvoLor;

/// <summary>
/// Анимации игрока вервы: метаданные добавляются в клиентские свойства сущности игрока,
/// если их там ещё нет (по коду и по CRC32).
/// </summary>
public static class VervaAnims
{
    /// <summary>
    /// Bones in hi get weight 100 and bones in lo weight 30, all additive, so the listed arm bones
    /// dominate while torso, neck and head move lightly. A bone listed in both arrays ends up with
    /// the lo values, because those are written second.
    /// </summary>
    private static AnimationMetaData Meta(string code, string[] hi, string[] lo, float easeIn, float easeOut)
    {
        var m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Add, EaseInSpeed = easeIn, EaseOutSpeed = easeOut };
        foreach (string el in hi) { m.ElementWeight[el] = 100; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        foreach (string el in lo) { m.ElementWeight[el] = 30; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        return m;
    }

    /// <summary>
    /// Differs from Meta by fixed ease speeds of 6 and a secondary weight of 70 instead of 30, so
    /// torso and legs follow the raise much more strongly.
    /// </summary>
    private static AnimationMetaData Raise(string code)
    {
        var m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Add, EaseInSpeed = 6f, EaseOutSpeed = 6f };
        foreach (string el in RaiseHi) { m.ElementWeight[el] = 100; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        foreach (string el in RaiseLo) { m.ElementWeight[el] = 70; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        return m;
    }

    // Всё тело с высоким весом.
    private static AnimationMetaData Body(string code, float easeIn, float easeOut)
    {
        var m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Add, EaseInSpeed = easeIn, EaseOutSpeed = easeOut };
        // 400 is four times the primary weight used by Meta, so these animations outweigh others
        // playing on the same bones.
        foreach (string el in AllBones) { m.ElementWeight[el] = 400; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        return m;
    }

    // Только верх тела с высоким весом.
    private static AnimationMetaData Upper(string code, float easeIn, float easeOut)
    {
        var m = new AnimationMetaData { Code = code, Animation = code, BlendMode = EnumAnimationBlendMode.Add, EaseInSpeed = easeIn, EaseOutSpeed = easeOut };
        foreach (string el in UpperBones) { m.ElementWeight[el] = 400; m.ElementBlendMode[el] = EnumAnimationBlendMode.Add; }
        return m;
    }

    public static void Ensure(Entity e)
    {
        EntityClientProperties client = e?.Properties?.Client;
        // Entities without client properties or an animation map are left untouched.
        if (client?.AnimationsByMetaCode == null) return;
        foreach (AnimationMetaData meta in All)
        {
            // Only the code key is checked; an existing entry under that code is kept as it is,
            // even if its CRC entry is absent.
            if (client.AnimationsByMetaCode.ContainsKey(meta.Code)) continue;
            // The shared template is cloned before Init, so the static entry itself is never
            // initialized or stored; both maps get the same copy, so lookups by code and by CRC
            // find one object.
            AnimationMetaData copy = meta.Clone().Init();
            client.AnimationsByMetaCode[copy.Code] = copy;
            client.AnimationsByCrc32[copy.CodeCrc32] = copy;
        }
    }

    public static void EnsureAll(IWorldAccessor world)
    {
        foreach (IPlayer player in world.AllOnlinePlayers)
        {
            // Players whose entity is not spawned yet are skipped and need a later call.
            if (player?.Entity != null) Ensure(player.Entity);
        }
    }

    private static readonly string[] MortarHi = { "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "ItemAnchorL" };
    private static readonly string[] VialHi = { "UpperArmR", "LowerArmR" };
    private static readonly string[] StirHi = { "UpperArmR", "LowerArmR" };
    private static readonly string[] HandHi = { "UpperArmR", "LowerArmR", "ItemAnchor" };
    private static readonly string[] CoatHi = { "UpperArmR", "LowerArmR", "ItemAnchor", "UpperArmL", "LowerArmL", "ItemAnchorL" };
    /// <summary>
    /// Secondary bones for most actions, weighted 30 by Meta.
    /// </summary>
    private static readonly string[] Lo = { "UpperTorso", "Neck", "Head" };
    private static readonly string[] AllBones = { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" };
    private static readonly string[] UpperBones = { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL" };
    private static readonly string[] RaiseHi = { "UpperArmR", "LowerArmR", "UpperArmL", "LowerArmL", "ItemAnchor" };
    private static readonly string[] RaiseLo = { "LowerTorso", "UpperTorso", "Neck", "Head", "UpperFootR", "LowerFootR", "UpperFootL", "LowerFootL" };

    /// <summary>
    /// Each action has a third-person code and an -fp twin with identical settings; lhretch and
    /// lhchoke exist in one form only. Most entries ease out at a lower speed than they ease in.
    /// </summary>
    private static readonly AnimationMetaData[] All =
    {
        Meta("lhmortar-grind", MortarHi, Lo, 8f, 8f),
        Meta("lhmortar-grind-fp", MortarHi, Lo, 8f, 8f),
        Meta("lhvial-pour", VialHi, new[] { "UpperTorso", "Neck", "Head", "UpperArmL", "LowerArmL" }, 8f, 6f),
        Meta("lhvial-pour-fp", VialHi, new[] { "UpperTorso", "Neck", "Head", "UpperArmL", "LowerArmL" }, 8f, 6f),
        Meta("lhstir", StirHi, Lo, 8f, 6f),
        Meta("lhstir-fp", StirHi, Lo, 8f, 6f),
        Meta("lhstrain", HandHi, Lo, 8f, 6f),
        Meta("lhstrain-fp", HandHi, Lo, 8f, 6f),
        Meta("lhprobe", HandHi, Lo, 8f, 6f),
        Meta("lhprobe-fp", HandHi, Lo, 8f, 6f),
        Meta("lhcoat", CoatHi, Lo, 8f, 6f),
        Meta("lhcoat-fp", CoatHi, Lo, 8f, 6f),
        Body("lhretch", 8f, 3f),
        Upper("lhchoke", 6f, 3f),
        Raise("lhsiegehook-raise"),
        Raise("lhsiegehook-raise-fp"),
    };
}
