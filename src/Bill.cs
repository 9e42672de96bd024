/*
 * Keeps a weekly phone bill as a log of day-stamped START, BILL and PAID entries, saves it to a
 * per-player text file in the BepInEx config folder, and builds the phone's BILL tab from it.
 * OnSaveLoaded picks the owner's file, reloads the log and trims entries dated after the current
 * day. Tick does nothing while the log is unloaded. Once loaded, it posts bills when the game day
 * reaches NextBillDay and retries auto-pay at most once an in-game hour through TryPay. TryPay
 * removes cash with Take and records a PAID entry. Owed, Overdue and DaysUntilAds are worked out
 * from the whole log on each read, so no balance is stored anywhere else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Nivalis;
using Nivalis.InventorySystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    /// <summary>
    /// The phone bill, played for laughs. XENO INCORPORATED charges you a weekly
    /// fee for the privilege of owning a phone. Pay it or not, the consequences
    /// are: ignore it past the grace period and adverts start playing on your
    /// phone. Auto-pay takes it straight off your wallet, but if your wallet
    /// can't cover it you still get the bill, and the ads.
    /// </summary>
    internal static class Bill
    {
        public const string Carrier = "XENO";
        public const string CarrierFull = "XENO INCORPORATED";

        /// <summary>
        /// One log line. Amount is in displayed units (cash divided by Div), and START entries
        /// carry zero.
        /// </summary>
        private sealed class Entry
        {
            public int Day;
            public string Kind; // START / BILL / PAID
            public float Amount;
        }

        private static List<Entry> _log;
        private static string _owner;

        /// <summary>
        /// Falls back to 1 when the configured divisor is zero or negative, so converting between
        /// displayed units and raw cash never divides by zero.
        /// </summary>
        private static float Div => Plugin.MoneyDivisor.Value > 0 ? Plugin.MoneyDivisor.Value : 1f;
        public static bool Enabled => Plugin.BillEnabled.Value;

        /// <summary>
        /// A negative configured fee is clamped to zero.
        /// </summary>
        public static float Weekly => Mathf.Max(0f, Plugin.BillWeekly.Value);

        private static string FilePath
        {
            get
            {
                // A null or empty owner maps to a shared "default" file, and characters the file
                // system rejects are replaced with underscores.
                string name = string.IsNullOrEmpty(_owner) ? "default" : _owner;
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                return Path.Combine(Paths.ConfigPath, "com.zenrobex.nivalisphone.bill." + name + ".txt");
            }
        }

        private static int Today
        {
            get
            {
                // Any failure reading the game day yields day 0.
                try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; }
            }
        }

        private static List<Entry> Log
        {
            get
            {
                // Loaded once from disk and then cached until OnSaveLoaded clears it. Each line is
                // "day|kind|amount". Lines with fewer than three fields or a non-integer day are
                // skipped, and an unparseable amount becomes 0. If reading throws, the entries
                // read so far are kept.
                if (_log != null) return _log;
                _log = new List<Entry>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        foreach (string l in File.ReadAllLines(FilePath))
                        {
                            string[] p = l.Split('|');
                            if (p.Length < 3 || !int.TryParse(p[0], out int day)) continue;
                            float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float amt);
                            _log.Add(new Entry { Day = day, Kind = p[1], Amount = amt });
                        }
                    }
                }
                catch (Exception e) { Plugin.L.LogWarning("Bill load failed: " + e.Message); }
                return _log;
            }
        }

        private static void Save()
        {
            try
            {
                // Uses the invariant culture to match the parse in Log, so amounts round-trip on
                // any locale.
                File.WriteAllLines(FilePath, Log.Select(e =>
                    e.Day + "|" + e.Kind + "|" + e.Amount.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception e) { Plugin.L.LogWarning("Bill save failed: " + e.Message); }
        }

        public static void OnSaveLoaded()
        {
            // The owner must be set before the cache is cleared, because the next Log access reads
            // the file for this owner.
            try { _owner = S.Get<PlayerManager>()?.LocalPlayer?.OwnerId; } catch { _owner = null; }
            _log = null;
            // Resets the hourly throttle so the first Tick after a load may try auto-pay at once.
            _lastAutoPayMinute = -1;

            // Drop anything written in the future (save loaded earlier in the day).
            int today = Today;
            // The count is taken before trimming and START insertion, so the file is rewritten
            // only when either changed the log.
            int before = Log.Count;
            // For example, a BILL dated day 14 is dropped when the save is loaded on day 10.
            Log.RemoveAll(e => e.Day > today);
            // First bill is due one week after the save is created. The START
            // marker anchors that cycle.
            if (!Log.Any(e => e.Kind == "START")) Log.Insert(0, new Entry { Day = today, Kind = "START" });
            if (Log.Count != before) Save();

            Plugin.L.LogInfo($"[bill] account loaded: owed {Owed:0.##}, next bill day {NextBillDay}, wallet {Wallet():0.##}");
        }

        /// <summary>
        /// Uses the latest BILL or START day, or today when neither exists. For example, START on
        /// day 3 and BILL on day 10 give 10, so NextBillDay is 17.
        /// </summary>
        private static int LastBillDay => Log.Where(e => e.Kind == "BILL" || e.Kind == "START").Select(e => e.Day).DefaultIfEmpty(Today).Max();

        /// <summary>The in-game day the next bill would be posted.</summary>
        public static int NextBillDay => LastBillDay + 7;

        /// <summary>
        /// Subtracts all payments from all bills and clamps at zero, so paying more than owed never
        /// shows a negative balance.
        /// </summary>
        public static float Owed => Mathf.Max(0f,
            Log.Where(e => e.Kind == "BILL").Sum(e => e.Amount)
          - Log.Where(e => e.Kind == "PAID").Sum(e => e.Amount));

        /// <summary>The day of the oldest unpaid bill, or -1 when nothing is owed.</summary>
        private static int OldestUnpaidDay()
        {
            // Spends the total paid on bills oldest first and returns the first bill it can't
            // cover. For example, bills of 50 on days 7 and 14 with 60 paid: day 7 is covered,
            // leaving 10, so day 14 is returned. The 0.001 slack absorbs float rounding.
            float credit = Log.Where(e => e.Kind == "PAID").Sum(e => e.Amount);
            foreach (Entry e in Log.Where(e => e.Kind == "BILL").OrderBy(e => e.Day))
            {
                if (credit >= e.Amount - 0.001f) credit -= e.Amount;
                else return e.Day;
            }
            return -1;
        }

        public static bool Overdue
        {
            get
            {
                // Balances of 0.009 or less count as settled here, in Tick, in TryPay and in
                // Build's pay button.
                if (!Enabled || Owed <= 0.009f) return false;
                int due = OldestUnpaidDay();
                // A negative grace setting counts as zero. For example, oldest unpaid day 14 with
                // 3 grace days means ads from day 17 onward.
                return due >= 0 && Today >= due + Mathf.Max(0, Plugin.BillGraceDays.Value);
            }
        }

        /// <summary>Days left before adverts start, or -1 when nothing is owed.</summary>
        public static int DaysUntilAds
        {
            get
            {
                int due = OldestUnpaidDay();
                // For example, due on day 14 with 3 grace days on day 15 gives 2. From day 17
                // onward it stays at 0.
                return due < 0 ? -1 : Mathf.Max(0, due + Plugin.BillGraceDays.Value - Today);
            }
        }

        private static PlayerInventory Inv()
        {
            try { return S.Get<PlayerManager>()?.LocalPlayer?.Inventory; } catch { return null; }
        }

        /// <summary>Wallet in displayed units (cash / MoneyDivisor), or -1.</summary>
        public static float Wallet()
        {
            // Returns -1 when there is no inventory or reading it throws, and Build shows "?" for
            // that.
            try { PlayerInventory i = Inv(); return i != null ? i.Money / Div : -1f; } catch { return -1f; }
        }

        /// <summary>Tries to remove <paramref name="amount"/> displayed units from the
        /// wallet via the game's own charge path.</summary>
        private static bool Take(float amount)
        {
            PlayerInventory inv = Inv();
            if (inv == null) return false;
            // Converts displayed units to raw cash. For example, 50 with a divisor of 100 is 5000.
            int cash = Mathf.RoundToInt(amount * Div);
            // Refuses without charging anything when the wallet can't cover the full amount.
            if (inv.Money < cash) return false;
            int before = inv.Money;
            try { inv.TakeMoney(cash); } catch { }
            // If TakeMoney threw or left the wallet unchanged, the money is taken directly
            // instead.
            if (inv.Money == before)
            {
                try { inv.ChangeMoneyWithoutReceipt(-cash); } catch { }
            }
            // Success is judged from the wallet afterwards, with one unit of slack. For example,
            // 6000 before and 5000 charged succeeds if 1001 or less remains.
            bool worked = inv.Money <= before - cash + 1;
            Plugin.L.LogInfo($"[bill] charged {amount:0.##} ({cash}): wallet {before} -> {inv.Money} ok={worked}");
            return worked;
        }

        /// <summary>Charges a bill each week and runs the auto-pay attempts.
        /// Called every frame; does nothing most of the time.</summary>
        public static void Tick()
        {
            // _log stays null until Log is first read, normally through OnSaveLoaded.
            if (!Enabled || _log == null) return;
            int today = Today;

            bool postedNow = false;
            int safety = 0; // never spam a year of bills if the clock jumps
            // NextBillDay is recomputed on each pass because each new BILL becomes the last bill
            // day. For example, next day 17 and today 31 posts bills for days 17, 24 and 31, which
            // moves the next bill to 38. At most eight bills are posted per call.
            while (today >= NextBillDay && safety++ < 8)
            {
                Log.Add(new Entry { Day = NextBillDay, Kind = "BILL", Amount = Weekly });
                postedNow = true;
                Notify.Push("CELL", "XENO BILL",
                    $"${Weekly:N0} for this week from {CarrierFull}. Auto-pay tries your wallet.", UiKit.Gold);
            }
            // Weeks past the cap are skipped: the cycle restarts on the last due day.
            if (today >= NextBillDay) Log.Add(new Entry { Day = NextBillDay + (today - NextBillDay) / 7 * 7, Kind = "START" });
            // Any START added above always comes with posted bills, so this one save covers it
            // too.
            if (postedNow) Save();

            if (Owed <= 0.009f) return;

            // Absolute in-game minute, day*1440 + hour*60 + minute. For example, day 2 at 13:05 is
            // 3665. If reading the clock throws, it stays 0.
            int minute = 0;
            try
            {
                minute = today * 1440 + TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute;
            }
            catch { }

            // Auto-pay runs the moment a bill lands, then every in-game hour while
            // unpaid so backpay clears the moment your wallet can stand it.
            if (!postedNow && _lastAutoPayMinute >= 0 && minute - _lastAutoPayMinute < 60) return;
            // Stamped before the attempt, so a failed attempt also waits an hour before the next
            // one.
            _lastAutoPayMinute = minute;

            // Read before paying, because a successful payment clears Overdue.
            bool wasOverdue = Overdue;
            // A failed hourly retry is silent. Only a freshly posted bill gets the failure notice.
            if (TryPay(manual: false))
            {
                if (wasOverdue) Notify.Push("CELL", "SERVICE RESTORED", "Bill paid. No more ads.", UiKit.Green);
            }
            else if (postedNow)
            {
                Notify.Push("CELL", "AUTO-PAY FAILED",
                    $"Not enough cash. Pay ${Owed:N0} within {Plugin.BillGraceDays.Value} day(s) or ads start.", UiKit.Red);
            }
        }

        public static bool TryPay(bool manual)
        {
            // Charges the whole balance at once. There are no partial payments.
            float owe = Owed;
            if (owe <= 0.009f) return true;
            if (!Take(owe))
            {
                if (manual)
                    Notify.Push("CELL", "PAYMENT DECLINED",
                        $"You need ${owe:N0}, you have ${Mathf.Max(0f, Wallet()):N0}.", UiKit.Red);
                return false;
            }
            // Records exactly the amount owed, so Owed drops to zero.
            Log.Add(new Entry { Day = Today, Kind = "PAID", Amount = owe });
            Save();
            Notify.Push("CELL", "BILL PAID", $"${owe:N0} paid to {Carrier}.", UiKit.Green);
            return true;
        }

        // ---------------------------------------------------------------- UI

        private static int _lastAutoPayMinute = -1;

        /// <summary>The BILL tab: what's owed, when it's due, and a pay button.</summary>
        public static void Build(RectTransform content, PhoneUI ui)
        {
            // Carrier header.
            RectTransform hero = Apps.Card(content, null, true);
            // Header row with the carrier logo on the left and a status pill on the right.
            RectTransform row = Apps.Row(hero, 8f);
            TextMeshProUGUI logo = UiKit.Text(row, Carrier, 26f, UiKit.Gold, TextAlignmentOptions.Left, FontStyles.Bold);
            logo.characterSpacing = 5f;
            UiKit.Size(logo.gameObject, -1, -1, 1);
            bool overdue = Overdue;
            // Pill colour precedence: switched off, then overdue, then on.
            Image pill = UiKit.Img(row, "Status", !Enabled ? UiKit.PillOff : (overdue ? UiKit.Red : UiKit.PillOn), false);
            UiKit.Size(pill.gameObject, 112, 24);
            // "PAYMENT DUE" appears for any positive balance, even one at or below the 0.009
            // threshold used elsewhere.
            UiKit.Stretch(UiKit.Text(pill.transform, !Enabled ? "BILL OFF" :
                (overdue ? "ADS ON" : (Owed > 0 ? "PAYMENT DUE" : "ACTIVE")),
                12f, overdue ? Color.white : UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.Text(hero,
                $"<color={UiKit.DimHex}>{CarrierFull} · Unlimited plan · ${Weekly:N0} a week</color>",
                13f, UiKit.TextMain);

            // When billing is off, only the header and this note are shown.
            if (!Enabled)
            {
                Apps.Note(content, "<color=" + UiKit.DimHex + ">The phone bill is switched off in SETTINGS.</color>");
                return;
            }

            // Status grid.
            RectTransform stats = Apps.Card(content, null, false);
            RectTransform grid = Apps.Row(stats, 6f);
            Cell(grid, "YOU OWE", Owed > 0 ? $"${Owed:N0}" : "$0", Owed > 0 ? UiKit.Red : UiKit.Green);
            Cell(grid, "NEXT BILL", $"DAY {NextBillDay}", UiKit.TextMain);
            float w = Wallet();
            Cell(grid, "WALLET", w >= 0 ? $"${w:N0}" : "?", UiKit.TextMain);

            // The warning and pay button appear only above the same threshold used by Overdue and
            // TryPay.
            if (Owed > 0.009f)
            {
                string warn = overdue
                    ? "<color=" + UiKit.RedHex + "><b>Overdue.</b></color> Ads play on your phone until you pay."
                    : $"Ads start in <b>{DaysUntilAds} day{(DaysUntilAds == 1 ? "" : "s")}</b> if this isn't paid.";
                UiKit.Text(stats, warn, 14f, UiKit.TextMain);

                Image payBtn = UiKit.Img(content, "Pay", UiKit.Gold, true);
                UiKit.VLayout(payBtn.gameObject, 12, 12, 12, 12);
                UiKit.Text(payBtn.transform, $"PAY ${Owed:N0} NOW", 18f, UiKit.Ink,
                    TextAlignmentOptions.Center, FontStyles.Bold).characterSpacing = 3f;
                // The button pays with manual set, so a shortfall shows a declined notice, then
                // asks the phone UI to refresh.
                UiKit.MakeButton(payBtn.gameObject, payBtn, () => { TryPay(manual: true); ui.RefreshNow(); });
            }
            else
            {
                UiKit.Text(stats, "<color=" + UiKit.GreenHex + ">All paid up.</color> Auto-pay takes the next bill from your wallet.",
                    14f, UiKit.TextMain);
            }

            Image prev = UiKit.Img(content, "Preview", UiKit.Cell, true);
            UiKit.Size(prev.gameObject, -1, 32);
            UiKit.Stretch(UiKit.Text(prev.transform, "PREVIEW AN AD BREAK", 12f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            UiKit.MakeButton(prev.gameObject, prev, Ads.Preview);

            // Recent history.
            var recent = Log.Where(e => e.Kind != "START").Reverse().Take(8).ToList();
            // Shows up to the eight newest BILL and PAID entries, newest first, leaving out START
            // markers.
            if (recent.Count > 0)
            {
                UiKit.Text(content, "HISTORY", 12f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold).characterSpacing = 3f;
                RectTransform hist = Apps.Card(content, null, false);
                foreach (var e in recent)
                    UiKit.Text(hist, e.Kind == "PAID"
                        ? $"<color={UiKit.GreenHex}>PAID</color>  ${e.Amount:N0}  <color={UiKit.DimHex}>day {e.Day}</color>"
                        : $"<color={UiKit.GoldHex}>BILL</color>  ${e.Amount:N0}  <color={UiKit.DimHex}>day {e.Day}</color>",
                        14f, UiKit.TextMain);
            }
        }

        /// <summary>
        /// One stats box showing a small dim label above a larger coloured value.
        /// </summary>
        private static void Cell(Transform row, string label, string value, Color c)
        {
            Image box = UiKit.Img(row, "Cell", UiKit.Cell);
            UiKit.VLayout(box.gameObject, 6, 6, 6, 6, 0f);
            UiKit.Size(box.gameObject, -1, -1, 1);
            UiKit.Text(box.transform, label, 11f, UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).characterSpacing = 1f;
            UiKit.Text(box.transform, value, 17f, c, TextAlignmentOptions.Center, FontStyles.Bold);
        }
    }
}
