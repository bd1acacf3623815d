/*
 * Adds two rows under a playable weapon's tooltip: the moveset's menu name and the skill's name
 * with its cost. Apply installs After as a Harmony postfix on ItemData.GetTooltip. On the first
 * tooltip, Symbol builds TextMeshPro sprite assets from a skill icon and a trimmed wheel image and
 * hangs them on TMP's default sprite asset. Static flags keep the result, so the rows use the
 * sprites only when that step succeeded. Show puts a string on the HUD for ten seconds, and Text
 * fetches an item's tooltip.
 */
namespace Lanvevex;

using System.Collections.Generic;
using Lanvevex.Sim;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>
/// Adds the moveset and skill rows under a playable weapon's tooltip, each marked
/// with the plugin's own symbols where they could be made.
/// </summary>
internal static class WeaponTooltip
{
    const string SpriteName = "lanvevex_aow";
    const string LogoName = "lanvevex_logo";

    // after the vanilla text so the name rows read under it
    static void After(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        // Appending calls, a missing or inactive local controller, or an unplayable weapon leave
        // the tooltip unchanged.
        if (appending || item == null || !Controller.Local || !Controller.Local.Active)
            return;
        if (!Controller.Playable(item))
            return;
        var p = Controller.Local;
        string moveset = Settings.MenuName(Controller.MovesetClass(item));
        string ash = p.SkillNameFor(item);
        bool logo = Symbol();
        // The skill mark needs only Symbol to succeed, while the moveset's logo also needs the
        // trimmed wheel image to have been registered.
        string mark = logo ? "<sprite name=\"lanvevex_aow\"> " : "";
        string full = logo && _logo ? "<sprite name=\"lanvevex_logo\"> " : "";
        // the skill's cost, its parentheses drawn tight
        int skillIndex = ash != null ? ErData.SkillIndex(ash) : -1;
        // A cost written as "( 12 )" becomes "(12)". An unknown or null skill adds no cost.
        string cost = skillIndex >= 0
            ? " " + SkillWheel.Cost(skillIndex).Replace("( ", "(").Replace(" )", ")")
            : "";
        __result += $"\n{full}Moveset: <color=orange>{moveset}</color>"
                  + $"\n{mark}Skill: <color=orange>{ash ?? "No Skill"}</color>{cost}";
    }

    /// <summary>
    /// _made records that the single attempt was made, so a failed Symbol is never retried. _ok
    /// means the skill sprite was registered, and _logo means the logo was registered too.
    /// </summary>
    static bool _made, _ok, _logo;

    // the plugin's wheel image cut down to its visible part
    static Texture2D Logo()
    {
        var sprite = SkillWheel.PluginIcon("lanvevex_wheel.png");
        if (sprite == null)
            return null;
        var tex = sprite.texture;
        var px = tex.GetPixels32();
        int w = tex.width, h = tex.height, l = w, r = -1, t = h, b = -1;
        // Finds the bounding box of every pixel with alpha above 8. Rows count up from the bottom,
        // as GetPixels32 returns them.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (8 < px[y * w + x].a)
                {
                    l = Mathf.Min(l, x); r = Mathf.Max(r, x);
                    t = Mathf.Min(t, y); b = Mathf.Max(b, y);
                }
        // An image with no such pixel is returned whole, uncut.
        if (r < 0)
            return tex;
        // Makes the visible rows fill about 60% of the cut. For example, 60 visible rows give 100,
        // capped at the texture height.
        int size = Mathf.Min(h, Mathf.CeilToInt((b - t + 1) / 0.6f));
        int bottom = Mathf.Clamp((t + b + 1 - size) / 2, 0, h - size);
        // Adds two pixels of margin on each side of the visible columns, clamped so the block
        // stays inside the texture.
        int width = Mathf.Min(w, r - l + 1 + 4), left = Mathf.Clamp(l - 2, 0, w - width);
        var cut = new Texture2D(width, size, TextureFormat.RGBA32, true);
        cut.wrapMode = TextureWrapMode.Clamp;
        cut.filterMode = FilterMode.Trilinear;
        cut.SetPixels(tex.GetPixels(left, bottom, width, size));
        cut.Apply(true);
        return cut;
    }

    public static void Apply(Harmony h)
    {
        // A failed patch is only reported, and tooltips stay as they were.
        try
        {
            h.Patch(
                AccessTools.Method(
                    typeof(ItemDrop.ItemData),
                    "GetTooltip",
                    new[] {
                        typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool)
                    }
                ),
                postfix: new HarmonyMethod(typeof(WeaponTooltip), nameof(After))
            );
        }
        catch (System.Exception e) { Plugin.Report("patch: weapon tooltip failed: " + e.Message); }
    }

    static bool Symbol()
    {
        if (_made)
            return _ok;
        _made = true;
        try
        {
            var icon = SkillWheel.Icon("_ashofwar");
            var dst = TMP_Settings.defaultSpriteAsset;
            if (icon == null || dst == null)
            {
                Plugin.Report("tooltip: no symbol ("
                    + (icon == null ? "no icon" : "no default sprite asset") + ")");
                return false;
            }
            // Adding to the default asset's fallbacks lets any TMP text find the sprite by name.
            dst.fallbackSpriteAssets ??= new List<TMP_SpriteAsset>();
            dst.fallbackSpriteAssets.Add(Asset(SpriteName, icon.texture));
            // The logo is optional. Without it, only the skill symbol is used.
            var logo = Logo();
            if (logo != null)
            {
                dst.fallbackSpriteAssets.Add(Asset(LogoName, logo));
                _logo = true;
            }
            _ok = true;
            Plugin.Report($"tooltip: symbols on {dst.name} (logo {_logo})");
        }
        catch (System.Exception e)
        {
            Plugin.Report("tooltip: symbol failed: " + e.Message);
        }
        return _ok;
    }

    static TMP_SpriteAsset Asset(string name, Texture2D tex)
    {
        var a = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        a.name = "Lanvevex_" + name;
        Traverse.Create(a).Field("m_Version").SetValue("1.1.0");
        a.spriteSheet = tex;
        var mat = new Material(Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("UI/Default"));
        mat.SetTexture(ShaderUtilities.ID_MainTex, tex);
        a.material = mat;
        // For any texture with height, w equals the texture width, so the glyph keeps the image's
        // own proportions.
        float h = tex.height, w = tex.width * h / Mathf.Max(1, tex.height);
        a.faceInfo = new UnityEngine.TextCore.FaceInfo
        {
            pointSize = (int)(h * 1.05f),
            scale = 1f,
            lineHeight = h,
            ascentLine = h * .8f,
            descentLine = -h * .15f
        };
        // The bearing at 0.85 of the height lifts the image above the baseline, and the advance of
        // 1.05 of the width leaves a small gap after it.
        var glyph = new TMP_SpriteGlyph(
            0,
            new UnityEngine.TextCore.GlyphMetrics(w, h, 0f, h * .85f, w * 1.05f),
            new UnityEngine.TextCore.GlyphRect(0, 0, tex.width, tex.height),
            1f,
            0
        );
        a.spriteGlyphTable.Add(glyph);
        // Each asset holds its single glyph at private-use code point 0xE000 and is looked up by
        // the character's name.
        a.spriteCharacterTable.Add(
            new TMP_SpriteCharacter(0xE000, a, glyph) { name = name, scale = 1f }
        );
        a.UpdateLookupTables();
        // TMP resolves <sprite name> through this registry
        MaterialReferenceManager.AddSpriteAsset(a);
        return a;
    }

    public static void Show(string text)
    {
        var hud = Hud.instance;
        if (hud == null)
            return;
        var go = new GameObject(
            "LanvevexTooltipTest",
            new[] { typeof(RectTransform), typeof(TextMeshProUGUI) }
        );
        // The element is centred on the HUD root in a 700 by 700 box and is destroyed after ten
        // seconds.
        go.transform.SetParent(hud.m_rootObject.transform, false);
        var t = go.GetComponent<TextMeshProUGUI>();
        t.font = hud.m_gpName.font;
        t.fontSize = 22;
        t.color = Color.white;
        t.text = text;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
        rt.sizeDelta = new Vector2(700, 700);
        Object.Destroy(go, 10f);
    }

    public static string Text(ItemDrop.ItemData item)
    {
        // Uses the item's own quality and world level, with crafting set to false.
        return ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel);
    }
}
