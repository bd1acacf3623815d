/*
 * Records stamina spending, damage dealt and adrenaline changes as timestamped entries in three
 * lists with running totals, and draws them each frame as a text box on the right of the screen.
 * Callers feed SpentStamina, Dealt and AdrenalineChanged, setting AdrenalineReason first when a
 * label is wanted. OnGUI shows each list's newest rows, its total and its sum over the recent
 * window. After the setting is switched off, the next OnGUI clears all lists and totals.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Lanvevex;

// On-screen breakdown of where stamina went, what damage was dealt and why adrenaline changed.
internal static class CombatLog
{
    /// <summary>
    /// Only this many newest rows per section are drawn; older entries still count toward the
    /// window sum until Trim drops them.
    /// </summary>
    private const int SHOWN = 12;
    private const float WINDOW = 10f;

    private static readonly List<Entry> Stamina = new(), Damage = new(), Adrenaline = new();
    private static float _staminaTotal, _damageTotal, _adrenalineTotal;

    // Set as close to an adrenaline write as we can; consumed by the next AdrenalineChanged.
    public static string AdrenalineReason;

    private static bool _wasOn;
    private static GUIStyle _style;

    /// <summary>
    /// Every recorder is a no-op while the setting is missing or false.
    /// </summary>
    public static bool On => Settings.CombatLog != null && Settings.CombatLog.Value;

    public static void SpentStamina(string what, float amount)
    {
        // Zero and negative amounts are neither listed nor totalled.
        if (!On || amount <= 0)
            return;

        // Sprint spends a little every frame; folding it into one row keeps the list readable.
        if (what == "sprint" && Stamina.Count > 0 && Stamina[Stamina.Count - 1].What == "sprint" &&
            Time.time - Stamina[Stamina.Count - 1].At < 0.25f)
        {
            // Entry is a struct, so the copy is edited and written back; e.g. 0.1 at t=5.0 then
            // 0.1 at t=5.2 becomes one 0.2 row stamped 5.2, and the refreshed stamp lets a steady
            // sprint keep merging.
            var e = Stamina[Stamina.Count - 1];
            e.Amount += amount;
            e.At = Time.time;
            Stamina[Stamina.Count - 1] = e;
        }
        else
            Stamina.Add(new Entry { At = Time.time, What = Localize(what), Amount = amount });

        _staminaTotal += amount;
        Trim(Stamina);
    }

    public static void Dealt(string what, float amount)
    {
        if (!On)
            return;
        Damage.Add(new Entry { At = Time.time, What = Localize(what), Amount = amount });
        _damageTotal += amount;
        Trim(Damage);
    }

    public static void AdrenalineChanged(float amount)
    {
        // The reason is cleared even when the change is then ignored, so it never labels a later
        // change.
        var reason = AdrenalineReason ?? "Valheim (block, stagger...)";
        AdrenalineReason = null;

        if (!On || Mathf.Abs(amount) < 0.05f)
            return;
        Adrenaline.Add(new Entry { At = Time.time, What = Localize(reason), Amount = amount });
        _adrenalineTotal += amount;
        Trim(Adrenaline);
    }

    private static string Localize(string s) => Localization.instance == null ? s : Localization.instance.Localize(s);

    /// <summary>
    /// Totals are unaffected; only the oldest rows go.
    /// </summary>
    private static void Trim(List<Entry> list)
    {
        while (list.Count > 200)
            list.RemoveAt(0);
    }

    public static void OnGUI()
    {
        if (!On)
        {
            // Resets once, on the first frame after switching off.
            if (_wasOn)
            {
                Stamina.Clear();
                Damage.Clear();
                Adrenaline.Clear();
                _staminaTotal = _damageTotal = _adrenalineTotal = 0;
                _wasOn = false;
            }

            return;
        }

        _wasOn = true;
        _style ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 13, richText = true };

        float now = Time.time;
        string Section(string title, List<Entry> list, float total, string unit)
        {
            // E.g. entries 3s and 12s old: only the first counts.
            float recent = list.Where(e => now - e.At <= WINDOW).Sum(e => e.Amount);
            // Math.Max keeps Skip at zero for short lists; Reverse puts the newest on top.
            var rows = list.Skip(Math.Max(0, list.Count - SHOWN)).Reverse()
                .Select(e => $"{now - e.At,5:0.0}s ago  {e.Amount,6:+0.0;-0.0;0.0}  {e.What}");
            return $"<b>{title}</b>  total {total:0.0}{unit}, last {WINDOW:0}s {recent:0.0}{unit}\n" + string.Join("\n", rows);
        }

        string text = Section("Stamina used", Stamina, _staminaTotal, "") + "\n\n" +
                      Section("Damage dealt (before the target's resistances)", Damage, _damageTotal, "") + "\n\n" +
                      Section("Adrenaline (gained +, spent on skills -)", Adrenaline, _adrenalineTotal, "");

        GUI.Box(new Rect(Screen.width - 490f, 200f, 470f, 740f), text, _style);
    }

    private struct Entry
    {
        public float At;
        public string What;
        public float Amount;
    }
}
