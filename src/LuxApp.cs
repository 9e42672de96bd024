/*
 * Runs a hidden casino inside the phone: a seeded daily schedule decides when it is open, and Tick
 * polls that schedule once a second to send the opening and closing texts and to run each game's
 * animation step. All state is held in static fields, so Build can redraw the whole panel from
 * them at any time; every live widget reference is dropped at each build and whenever the panel is
 * hidden. Every bet goes through Take and every payout through Pay, which convert dollars into raw
 * game money using the configured divisor. Version is incremented after each state change that
 * should appear on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nivalis;
using Nivalis.Economy;
using Nivalis.InventorySystem;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisPhone
{
    // LUX: the city's illegal gambling den. The doors open for two hours, twice a
    // day, at a random time; the phone texts you when they open and shut, and the
    // app stays locked outside those windows.
    internal static class LuxApp
    {
        /// <summary>
        /// Incremented after every state change the panel should reflect. Tick limits its own
        /// increments to open/close transitions and one per minute, so the countdown alone does not
        /// keep redrawing the panel.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Chooses which game screen Build draws under the shared header; Lobby is the fallback
        /// after a save load, a closing or the back button.
        /// </summary>
        private enum Game { Lobby, Race, Roulette, Slots, Crate, Blackjack }
        private static Game _game = Game.Lobby;
        private static int _bet = 10; // shared by the house games
        /// <summary>
        /// These bounds clamp the shared bet in BetPicker, cap the roulette table total in
        /// PlaceChip and cap the blackjack chip total in AddChip and Rebet.
        /// </summary>
        const int MinBet = 1, MaxBet = 300;
        /// <summary>
        /// Used both to place the windows in Plan and to test membership in OpenNow, so changing it
        /// moves the closing time in both places.
        /// </summary>
        const int WindowLen = 120; // each opening lasts two hours

        static readonly Color Felt = new(0.05f, 0.09f, 0.07f);
        static readonly Color Lux = new(1f, 0.78f, 0.25f);
        static readonly Color CardRed = new(0.85f, 0.18f, 0.22f);
        static readonly Color CardBlack = new(0.10f, 0.10f, 0.12f);
        static readonly Color CardBack = new(0.18f, 0.12f, 0.3f);
        static readonly Color Joker = new(1f, 0.78f, 0.25f);

        /// <summary>
        /// Hex form of the gold accent, for TextMeshPro color tags built into strings.
        /// </summary>
        static string LuxHex => UiKit.Hex(Lux);

        // ---- money: game units divided by the configured divisor ----
        private static float Div => Plugin.MoneyDivisor.Value > 0 ? Plugin.MoneyDivisor.Value : 1f;

        /// <summary>
        /// Every money path reads the inventory through this. A missing manager, local player or
        /// inventory, or any exception, yields null, and callers treat null as no wallet.
        /// </summary>
        private static PlayerInventory Inv()
        {
            try { return S.Get<PlayerManager>()?.LocalPlayer?.Inventory; } catch { return null; }
        }

        /// <summary>
        /// Converts raw game money to dollars. For example, with a divisor of 100, 2500 raw units
        /// read as 25. With no inventory the wallet reads 0, which disables the big buttons through
        /// BigButton.
        /// </summary>
        private static float Wallet()
        {
            try { var i = Inv(); return i != null ? i.Money / Div : 0f; } catch { return 0f; }
        }

        /// Take a bet. True only if the money actually left the wallet; falls back to
        /// TakeMoney and refunds any overcharge.
        private static bool Take(float dollars)
        {
            // With no inventory the bet is refused before anything is shown or charged.
            var inv = Inv();
            if (inv == null) return false;
            // Dollars are turned into raw units and rounded. For example, a $10 bet with divisor
            // 100 becomes 1000 units.
            int raw = Mathf.RoundToInt(dollars * Div);
            // The balance is checked before any call, so a short wallet never leaves a partial
            // charge. The player gets a notice with both amounts.
            if (inv.Money < raw)
            {
                Notify.Push("LUX", "LUX", $"You need ${dollars:N0} on you. You have ${Wallet():N0}.", UiKit.Red);
                return false;
            }
            // The balance is read before and after, so success is judged by how much money
            // actually moved and not by which call ran or whether it threw.
            int before = inv.Money;
            // The receipt-free change is tried first. Exceptions are swallowed because the
            // before/after delta decides the outcome.
            try { inv.ChangeMoneyWithoutReceipt(-raw); } catch { }
            // TakeMoney is used only when the first call left the balance untouched, so the bet is
            // never charged twice.
            if (inv.Money == before) try { inv.TakeMoney(raw); } catch { }
            // The delta is the amount actually removed.
            int delta = before - inv.Money;
            // If more than the bet left the wallet, the excess is added back. For example, raw
            // 1000 with a delta of 1100 gives back 100 and logs a warning.
            if (delta > raw) { try { inv.ChangeMoneyWithoutReceipt(delta - raw); } catch { } Plugin.L.LogWarning($"[lux] overcharged {delta} instead of {raw}, refunded the difference"); }
            Plugin.L.LogInfo($"[lux] bet {dollars:0.##}: wallet {before / Div:0.##} -> {inv.Money / Div:0.##}");
            // One raw unit of slack is allowed for rounding. For example, with raw 1000, a delta
            // of 999 still counts as paid and 998 does not.
            return delta >= raw - 1;
        }

        /// Pay winnings into the wallet and log it; failures are logged too.
        private static void Pay(float dollars)
        {
            // Losses reach this with 0, and negative amounts are ignored, so callers can always
            // pass their computed winnings without a check.
            if (dollars <= 0) return;
            try
            {
                var inv = Inv();
                if (inv == null) return;
                int before = inv.Money;
                // The same dollar-to-raw conversion and rounding as Take, so a refunded stake
                // returns exactly the units that were charged.
                inv.ChangeMoneyWithoutReceipt(Mathf.RoundToInt(dollars * Div));
                Plugin.L.LogInfo($"[lux] paid {dollars:0.##}: wallet {before / Div:0.##} -> {inv.Money / Div:0.##}");
            }
            catch (Exception e) { Plugin.L.LogWarning("LUX payout: " + e.Message); }
        }

        private static string Money(float d)
        {
            // Whole amounts print without decimals and fractional ones with two. For example, 12
            // prints as "$12", 12.5 as "$12.50", and 1500 gets a group separator from N0.
            return d == Mathf.Floor(d) ? $"${d:N0}" : $"${d:N2}";
        }

        // ---- schedule: two two-hour windows, a random time each day ----
        private static int Day
        {
            // Falls back to day 0 if the time manager cannot be read, so the schedule still
            // resolves.
            get { try { return TimeOfDayManager.GameplayGameDay; } catch { return 0; } }
        }

        private static int Minute
        {
            // Minute of the day, 0 to 1439. For example, 14:35 gives 875. On failure it returns 0,
            // which is before either window can start.
            get { try { return TimeOfDayManager.ClockHour * 60 + TimeOfDayManager.ClockMinute; } catch { return 0; } }
        }

        /// <summary>
        /// -1 never matches a real day, so the first Plan call always builds a schedule.
        /// OnSaveLoaded resets it for the same reason.
        /// </summary>
        private static int _planDay = -1;
        /// <summary>
        /// Both starts are minutes of the day. The windows run from each start to start plus
        /// WindowLen, excluding the end minute.
        /// </summary>
        private static int _s1, _s2; // window start minutes for the current day (snapped to 5 min)

        /// <summary>
        /// The schedule is computed once per game day and cached in _planDay, _s1 and _s2. Later
        /// calls on the same day return at once.
        /// </summary>
        private static void Plan(int day)
        {
            if (_planDay == day) return;
            _planDay = day;
            // A different schedule for every character, changing day to day.
            int seed = 0;
            try
            {
                var owner = S.Get<PlayerManager>()?.LocalPlayer?.OwnerId;
                if (owner != null) foreach (char c in owner) seed = seed * 31 + c;
            }
            catch { }
            // The same day and the same owner always give the same windows, so reloading or
            // reopening the app reproduces the same opening times.
            var rng = new System.Random(day * 7919 + 1337 + seed);
            // 09:00 to 13:00 for the first window; the second starts at least three
            // hours after the first closes and no later than 22:00. Both on a
            // 5-minute grid.
            _s1 = 540 + rng.Next(0, 49) * 5;
            // lo is when the first window closes. For example, _s1 = 640 (10:40) gives lo = 760
            // (12:40).
            int lo = _s1 + WindowLen;
            // 1320 is 22:00, the latest allowed start for the second window.
            int end = 1320;
            // The number of 5-minute steps left once a three-hour gap is reserved. For example, lo
            // = 760 gives (1320-760-180)/5 = 76, so _s2 ranges from 940 (15:40) to 1320 (22:00).
            // The latest first start, 780, still leaves 48 steps.
            int slack = (end - lo - 180) / 5;
            // The +1 makes Next's exclusive upper bound include the 22:00 start itself.
            _s2 = lo + 180 + rng.Next(0, slack + 1) * 5;
            Plugin.L.LogInfo($"[lux] day {day}: open {_s1 / 60:00}:{_s1 % 60:00} and {_s2 / 60:00}:{_s2 % 60:00}");
        }

        /// <summary>
        /// Returns whether the doors are open, and sets left to the minutes until they close; left
        /// is 0 when closed. Plan runs first, so the windows always belong to the current day.
        /// </summary>
        private static bool OpenNow(out int left)
        {
            left = 0;
            // In always-open mode the countdown just runs to midnight, and the schedule is never
            // consulted.
            if (Plugin.LuxAlwaysOpen.Value) { left = 24 * 60 - Minute; return true; }
            Plan(Day);
            int m = Minute;
            // The interval includes the start and excludes the end. For example, with _s1 = 640,
            // minute 700 gives left = 60, and minute 760 falls through as closed.
            if (m >= _s1 && m < _s1 + WindowLen) { left = _s1 + WindowLen - m; return true; }
            if (m >= _s2 && m < _s2 + WindowLen) { left = _s2 + WindowLen - m; return true; }
            return false;
        }

        // ---- texts: sent when the doors open or shut ----
        static readonly string[] OpenTexts =
        {
            "Doors are open. You didn't hear it from us. LUX, two hours, cash only.",
            "Welcome back. The city banned us because a lucky night is too easy a way out. LUX is open.",
            "LUX is open for the next two hours. Same rules: no names, no cops, no crying at the tables.",
            "They outlawed casinos so nobody could buy their way out. Tonight you can try. LUX is open.",
            "Back room's lit. LUX is open. Delete this text.",
            "We missed you. Bring cash, leave your conscience at the door. LUX is open for two hours.",
        };
        static readonly string[] CloseTexts =
        {
            "LUX is closed. Go back to your 9-to-5 and thank a CEO for the privilege.",
            "Doors shut. Back to the real casino: rent, payroll and XENO's weekly fees. At least we're honest about the odds.",
            "We're out before the suits show up. Funny how their bets with your pension are legal. LUX is closed.",
            "Closed. Corporate Nivalis takes the house edge back from here. See you when the lights flicker.",
            "LUX is dark. Go clock in. The board of directors needs a new yacht.",
            "That's a wrap. Out there the game is rigged and they call it a career. In here at least you can win.",
        };
        /// <summary>
        /// Null until the first Tick check. That check only records the state, so loading a game
        /// inside a window sends no opening text.
        /// </summary>
        private static bool? _wasOpen;
        /// <summary>
        /// Next real time at which Tick re-evaluates the schedule; it throttles the checks to about
        /// one per second.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// Uniform pick. Range's int form excludes the upper bound, so every entry is reachable; an
        /// empty array would throw.
        /// </summary>
        static string Pick(string[] a) { return a[UnityEngine.Random.Range(0, a.Length)]; }

        // New save/character: forget the old schedule and every live game.
        public static void OnSaveLoaded()
        {
            // The open state is forgotten so that the first Tick on the new save only records it
            // and does not text.
            _wasOpen = null;
            _planDay = -1;
            _lastCall = false;
            // Live games are dropped without payouts, because their stakes came from the previous
            // save's wallet.
            DropAll();
            _game = Game.Lobby;
            Version++;
        }
        /// <summary>
        /// Minute at which the visible panel last got a countdown refresh; -1 forces the first one.
        /// </summary>
        private static int _lastMinute = -1;

        /// <summary>
        /// Ends the night: all open stakes are refunded, the screen returns to the lobby and the
        /// closing text is sent. Tick calls it at a transition while the app is hidden, or when the
        /// player leaves during last call.
        /// </summary>
        private static void CloseUp()
        {
            // Cleared first, so the next Build shows the locked screen.
            _lastCall = false;
            RefundAll();
            _game = Game.Lobby;
            Messages.Incoming("LUX", Pick(CloseTexts));
            Version++;
        }

        /// <summary>
        /// True between a closing that happened while the panel was visible and the moment it is
        /// hidden. Build keeps the games reachable meanwhile.
        /// </summary>
        private static bool _lastCall;

        /// <summary>
        /// Called with whether the panel is showing. Animation runs on every call; schedule checks
        /// run at most once a second of unscaled time, so paused game time does not stall them.
        /// </summary>
        public static void Tick(bool visible)
        {
            // Runs before the throttle, so spins, deals and race steps advance every call.
            Animate(visible);
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            bool open = OpenNow(out int left);
            // The first observation only sets the baseline.
            if (!_wasOpen.HasValue) { _wasOpen = open; return; }
            if (open != _wasOpen.Value)
            {
                _wasOpen = open;
                // An opening also cancels any pending last call from the previous window.
                if (open) { _lastCall = false; Messages.Incoming("LUX", Pick(OpenTexts)); }
                else if (visible)
                {
                    // Closing while the app is open: let the player finish up.
                    _lastCall = true;
                    // The closing is postponed: only Vee's line changes, and the refund waits for
                    // CloseUp once the panel is hidden.
                    Vee(new[] { "Doors just shut, but you're already inside. Finish up, babe.", "Last call. Play it out, then I'm kicking you out." });
                }
                else CloseUp();
                Version++; // only at the transition, not every minute
            }
            // Still in there at closing time: once the app is left, it closes.
            if (_lastCall && !open && !visible) CloseUp();
            // Refresh the countdown once a minute while visible, never under a
            // running game (rebuild mid-spin = lost spin).
            int m = Minute;
            // The countdown is refreshed once per new minute, and only when nothing is animating.
            // Skipped minutes are caught up on the next check after the game goes idle.
            if (visible && m != _lastMinute && !Busy) { _lastMinute = m; Version++; }
        }

        /// <summary>
        /// True while any game holds money mid-round: a slot, roulette or crate spin in flight, a
        /// blackjack round past betting, or a race waiting on the dealer.
        /// </summary>
        private static bool Busy =>
            _spinning || _rouSpin || _crateSpin
            || BjBusy
            || (_race != null && _race.Phase == RPhase.Wait);

        // Hand every open bet back when the doors close: money left on the table
        // must not be lost.
        private static void RefundAll()
        {
            // Any race that has not finished, including one waiting for the player's move, has its
            // full bet returned, because the stake was taken when the cards were dealt.
            if (_race != null && _race.Phase != RPhase.Done)
            {
                Pay(_race.Bet);
                Notify.Push("LUX", "LUX CLOSED", "Hand cut short. " + Money(_race.Bet) + " back in your pocket.", Lux);
            }
            // Each in-flight spin already charged its stake. The stake is paid back and the flag
            // is cleared, so the tick never settles that spin as well.
            if (_rouSpin) { Pay(_rouBet); _rouSpin = false; }
            if (_spinning) { Pay(_slotBet); _spinning = false; }
            if (_crateSpin) { Pay(_crateBet); _crateSpin = false; }
            // Blackjack refunds only the chips recorded in _bjStake, and only while a round is
            // live.
            BjRefund();
            // The race is cleared whether it was refunded or already done.
            _race = null;
        }

        /// Forget every live game without paying anything out: a new save must not
        /// inherit the hands of the old one.
        private static void DropAll()
        {
            // Unlike RefundAll, nothing is paid out here. Clearing _bjStake means a later BjRefund
            // cannot pay the old save's chips into the new wallet.
            _race = null;
            _rouSpin = false;
            _spinning = false;
            _crateSpin = false;
            _bp = BPhase.Betting;
            _bjSteps.Clear();
            _bjStake = 0f;
            // A null seat list makes SitDown pick owners from the new save's venues.
            _seats = null;
        }
        /// <summary>
        /// Vee's current line. Null means nothing has been said yet, and VeeCard then picks a
        /// greeting.
        /// </summary>
        private static string _vee;

        /// <summary>
        /// Only stores the line; it shows at the next build of a screen that draws VeeCard.
        /// </summary>
        private static void Vee(string[] pool) { _vee = Pick(pool); }

        private static readonly string[] VeeHello = { "Welcome to LUX, sweetheart. Cameras are off, odds are honest-ish.", "Corporate takes 40% of your paycheck. I only take what you bet.", "Pull up a stool. Nobody here has a LinkedIn.", "Back again? The city calls it a vice. I call it a side hustle.", "Rule one: no cops. Rule two: no crying. Rule three: tip the house." };
        private static readonly string[] VeeWin = { "Look at you, beating the house. Don't tell my boss.", "Cash out or let it ride? ...Let it ride.", "Nice. That's one shift at the warehouse you don't need.", "The house remembers that one, babe." };
        private static readonly string[] VeeBig = { "OH. Okay. Somebody's buying drinks tonight.", "That's a corporate bonus without the meetings.", "I'm gonna need to check your sleeves." };
        private static readonly string[] VeeLose = { "The house thanks you for your donation.", "Unlucky. Same as payday, right?", "Shake it off. The next one's yours. Probably.", "That's the tax for having fun." };
        private static readonly string[] VeeBroke = { "Empty pockets? Go hack a vending machine and come back.", "Can't bet air, honey.", "Come back when payday hits." };

        /// <summary>
        /// Draws the pit boss card: a portrait next to the current quote, greeting first if no line
        /// is set.
        /// </summary>
        private static void VeeCard(RectTransform content)
        {
            // Nothing said yet: greet.
            if (_vee == null) _vee = Pick(VeeHello);
            // The text takes the remaining width (flex 1), and the portrait stays a fixed 46x46.
            var row = Apps.Row(Apps.Card(content), 10f);
            var face = UiKit.Img(row, "Vee", Color.white);
            face.sprite = UiKit.Cached("lux_vee.png");
            face.preserveAspect = true;
            UiKit.Size(face.gameObject, 46, 46);
            var c = UiKit.Text(row, $"<color={UiKit.Hex(new Color(1f, 0.4f, 0.75f))}><b>VEE</b></color> <size=80%><color={UiKit.DimHex}>PIT BOSS</color></size>\n<i>\"{_vee}\"</i>", 13f, align: TextAlignmentOptions.Left);
            UiKit.Size(c.gameObject, flex: 1f);
        }

        /// <summary>
        /// Rebuilds the whole panel from static state: the header with the wallet and door status,
        /// then the current game's screen, then the footer. Widget fields are nulled first, so
        /// ticks only touch the widgets that the chosen screen creates again.
        /// </summary>
        public static void Build(RectTransform content, PhoneUI ui)
        {
            // The live widgets of the previous build are gone.
            _reels = null;
            _wheelImg = null;
            _ballImg = null;
            _crateStrip = null;
            _bjHolder = null;
            // left feeds the countdown text below.
            bool open = OpenNow(out int left);
            // When closed, the games stay reachable only during last call; otherwise the locked
            // screen is all that is drawn.
            if (!open && !_lastCall) { Locked(content); return; }

            var head = Apps.Card(content, highlight: true);
            var top = Apps.Row(head, 8f);
            var logo = UiKit.Img(top, "Logo", Color.white);
            logo.sprite = UiKit.Cached("lux_header.png");
            logo.preserveAspect = true;
            UiKit.Size(logo.gameObject, 170, 40);
            UiKit.Size(UiKit.Rect("Sp", top).gameObject, flex: 1);
            // The wallet is floored, so $25.99 shows as $25 and never claims more than a
            // whole-dollar bet could use.
            UiKit.Size(UiKit.Text(top, "<size=70%><color=" + UiKit.DimHex + ">WALLET</color></size>\n" + Money(Mathf.Floor(Wallet())), 17f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 120);
            // Priority: last call, then test mode, then the countdown. For example, left = 75
            // reads "1h 15m" and left = 45 reads "45m".
            string doors = !open ? "LAST CALL · YOU'RE OUT WHEN YOU LEAVE"
                : Plugin.LuxAlwaysOpen.Value ? "TEST MODE"
                : left >= 60 ? $"DOORS CLOSE IN {left / 60}h {left % 60:00}m" : $"DOORS CLOSE IN {left}m";
            var status = UiKit.Text(head, (open ? "<color=" + UiKit.GreenHex + ">OPEN</color>" : "<color=" + UiKit.RedHex + ">CLOSING</color>")
                + $"  <color={UiKit.DimHex}>·  {doors}  ·  CASH ONLY</color>", 12f, UiKit.TextMain, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            status.characterSpacing = 1f;

            // Each game screen adds its own back button, so this switch is the only dispatch.
            switch (_game)
            {
                case Game.Lobby: Lobby(content); break;
                case Game.Race: BuildRace(content); break;
                case Game.Roulette: BuildRoulette(content); break;
                case Game.Slots: BuildSlots(content); break;
                case Game.Crate: BuildCrate(content); break;
                case Game.Blackjack: BuildBlackjack(content); break;
            }
            // The range shown comes from the same constants that clamp the bets.
            UiKit.Text(content, $"<color={UiKit.MutedHex}>Bets {Money(MinBet)}-{Money(MaxBet)}. Gambling is illegal in Nivalis. You were never here.</color>", 11f, align: TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Used only for the slots near miss, when two or more reels show top-two symbols with no
        /// three of a kind.
        /// </summary>
        private static readonly string[] VeeClose = { "So close I felt it from the bar.", "One more and you'd be retiring.", "Ooh. The reels are teasing you." };

        // ---- RED RACE ----
        const int DeckReds = 18, DeckBlacks = 34, DeckJokers = 1;

        // First to three reds wins; you always move first.
        private enum RPhase { You, Wait, Done }

        /// <summary>
        /// One red race hand. P and D hold each side's last cards and are trimmed to three after
        /// every dealer move. PCount counts every card the player has received, including ones
        /// pushed over by a dealer refusal. PRef and DRef mark whether each refusal is still
        /// unused.
        /// </summary>
        private class RaceState
        {
            public List<char> Deck = new();
            public List<char> P = new(), D = new();
            /// <summary>
            /// Rounds caps a hand at 400 checks. PCount == 3 at a three-red result marks a natural.
            /// </summary>
            public int PCount, Rounds;
            public bool PRef = true, DRef = true;
            public float Bet;
            /// <summary>
            /// Phase: You waits for input, Wait runs the dealer and the check on timers, Done shows
            /// the result.
            /// </summary>
            public RPhase Phase;
            /// <summary>
            /// At is the unscaled time when the next Wait step may run. Step 1 means the dealer
            /// moves next; Step 2 means the round is checked next.
            /// </summary>
            public float At;
            public int Step;
            /// <summary>
            /// Race is set when both sides started the round on two reds. Only then does CheckRound
            /// compare whose fresh card was black.
            /// </summary>
            public bool Race;
            public char? NewP, NewD;
            /// <summary>
            /// Set when the player refused, because the refused card already went to the dealer
            /// this round.
            /// </summary>
            public bool SkipDealer;
            public string Log = "", Result = "";
            public float Won;
        }

        /// <summary>
        /// Null means no hand has been dealt; the race screen then shows the bet picker and the
        /// rules.
        /// </summary>
        private static RaceState _race;

        /// <summary>
        /// The five blackjack seats. Null until SitDown runs, and again after a save load, so a new
        /// save seats fresh owners.
        /// </summary>
        private static List<Seat> _seats;

        /// <summary>
        /// One blackjack hand. Bet grows on a double. FromSplit stops a split 21 from counting as
        /// blackjack. Paid holds the settled return, stake included.
        /// </summary>
        private class BHand
        {
            public float Bet;
            public List<int> Cards = new();
            public bool Done, Doubled, FromSplit;
            public string Result;
            public float Paid;
        }

        /// <summary>
        /// A blackjack seat. Style, from 0 to 1, scales an owner's stakes and lets owners above 0.3
        /// double down. Active indexes the hand being played after a split.
        /// </summary>
        private class Seat
        {
            public string Name, Venue;
            public bool IsYou;
            public List<BHand> Hands = new();
            public int Active;
            public float Style;
            /// <summary>
            /// Active is clamped, so once the last hand is stood Active past the end still returns
            /// the last hand.
            /// </summary>
            public BHand H => Hands[Math.Min(Active, Hands.Count - 1)];
        }

        /// <summary>
        /// Builds the 53-card race deck and shuffles it with a Fisher-Yates pass. Range's int form
        /// excludes its upper bound, so j lies in 0..i.
        /// </summary>
        private static List<char> NewDeck()
        {
            var deck = new List<char>();
            for (int i = 0; i < DeckReds; i++) deck.Add('R');
            for (int i = 0; i < DeckBlacks; i++) deck.Add('B');
            for (int i = 0; i < DeckJokers; i++) deck.Add('J');
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (deck[i], deck[j]) = (deck[j], deck[i]);
            }
            return deck;
        }

        // Draws from the top of the deck; a fresh deck once it runs out.
        private static char Draw(RaceState s)
        {
            // An empty deck is replaced with a freshly shuffled full deck, and the log notes it,
            // so long hands never run dry.
            if (s.Deck.Count == 0) { s.Deck = NewDeck(); s.Log += " Fresh deck."; }
            // Cards are taken from the end of the list, which makes removal constant time.
            char c = s.Deck[s.Deck.Count - 1];
            s.Deck.RemoveAt(s.Deck.Count - 1);
            return c;
        }

        private static bool IsRed(char c) { return c == 'R' || c == 'J'; } // the joker counts as red

        /// <summary>
        /// True only when the last n entries all satisfy f; a list shorter than n is false. For
        /// example, [B,R,R] with n = 2 and IsRed gives true, and [R] gives false.
        /// </summary>
        private static bool Tail(List<char> w, int n, Func<char, bool> f)
        {
            if (w.Count < n) return false;
            for (int i = w.Count - n; i < w.Count; i++) if (!f(w[i])) return false;
            return true;
        }

        /// <summary>
        /// Requires exactly three cards. Since the hands are trimmed to three, this tests the
        /// latest three.
        /// </summary>
        private static bool Red3(List<char> w) { return w.Count == 3 && w.All(IsRed); }
        private static bool Black3(List<char> w) { return w.Count == 3 && w.All(c => c == 'B'); }

        // The dealer refuses when it sits on two blacks, or when you sit on two
        // blacks and it isn't on two reds itself.
        private static bool DealerWantsRefuse(RaceState s)
        {
            // On two blacks of its own, the dealer refuses, whatever the player holds.
            if (Tail(s.D, 2, c => c == 'B')) return true;
            // When the player is on two blacks, the dealer refuses unless it sits on two reds. For
            // example, D = [R,J] keeps its card, and D = [B,R] passes it to the player.
            if (Tail(s.P, 2, c => c == 'B')) return !Tail(s.D, 2, IsRed);
            return false;
        }

        /// <summary>
        /// Deals a new race hand. The bet is taken first, and no state changes if the wallet cannot
        /// cover it.
        /// </summary>
        private static void StartRace()
        {
            // The whole stake leaves the wallet now. CheckRound pays back the stake plus any
            // winnings, and RefundAll repays it if the doors close.
            if (!Take(_bet)) { Vee(VeeBroke); return; }
            // The player always moves first, so a new state starts in phase You with both refusals
            // available.
            _race = new RaceState { Deck = NewDeck(), Bet = _bet, Log = "Cards are out. Your move." };
            Sfx.Tap();
            Version++;
        }

        /// <summary>
        /// Handles the player's draw or refusal and then hands off to the timed dealer step. It is
        /// ignored unless a hand is waiting for the player.
        /// </summary>
        private static void PlayerMove(bool refuse)
        {
            var s = _race;
            if (s == null || s.Phase != RPhase.You) return;
            // The race flag uses both hands as they stand before this round's cards, so a race
            // that begins this round is judged on the fresh cards.
            s.Race = Tail(s.P, 2, IsRed) && Tail(s.D, 2, IsRed);
            s.NewP = s.NewD = null;
            s.Log = "";
            // The card is drawn before the choice takes effect, so a refusal is made blind.
            char c = Draw(s);
            if (refuse)
            {
                // The refusal is spent, the card lands on the dealer, and the dealer skips its own
                // draw this round.
                s.PRef = false;
                s.D.Add(c);
                s.NewD = c;
                s.SkipDealer = true;
                s.Log = $"You refused blind. The dealer is stuck with {Name(c)}.";
            }
            else
            {
                s.P.Add(c);
                s.NewP = c;
                s.PCount++;
                s.SkipDealer = false;
                s.Log = $"You drew {Name(c)}.";
            }
            // RaceTick runs the dealer 0.75 s later and checks the round 0.55 s after that. Each
            // step redraws the panel.
            s.Phase = RPhase.Wait; s.Step = 1; s.At = Time.unscaledTime + 0.75f;
            Sfx.Tap();
        }

        /// <summary>
        /// Plays the dealer's card unless the player's refusal already gave it one, then trims both
        /// hands to their last three cards. Because the trimming happens for every round, the
        /// three-card checks in CheckRound see the latest cards.
        /// </summary>
        private static void DealerMove(RaceState s)
        {
            if (!s.SkipDealer)
            {
                char c = Draw(s);
                // The dealer refuses at most once per hand. A refused card goes to the player and
                // counts toward PCount.
                if (s.DRef && DealerWantsRefuse(s))
                {
                    s.DRef = false;
                    s.P.Add(c);
                    s.NewP = c;
                    s.PCount++;
                    s.Log += $" Dealer refused blind: you take {Name(c)}.";
                }
                else
                {
                    s.D.Add(c);
                    s.NewD = c;
                    s.Log += $" Dealer drew {Name(c)}.";
                }
                Sfx.Tap();
            }
            while (s.P.Count > 3) s.P.RemoveAt(0);
            while (s.D.Count > 3) s.D.RemoveAt(0);
        }

        /// <summary>
        /// Decides the round. Rounds where both sides were on two reds are judged on the fresh
        /// cards first, then three reds, then three blacks. With no result the hand returns to the
        /// player; otherwise it pays out and ends.
        /// </summary>
        private static void CheckRound(RaceState s)
        {
            s.Rounds++;
            char why = ' ';
            // If both fresh cards were black, or neither was, the race has no result and the
            // three-card checks decide.
            if (s.Race)
            {
                bool bP = s.NewP == 'B', bD = s.NewD == 'B';
                if (bP && !bD) { why = 'L'; s.Result = "RACE LOST · YOUR STREAK BROKE FIRST"; }
                else if (bD && !bP) { why = 'W'; s.Result = "RACE WON · THE DEALER BROKE FIRST"; }
            }
            if (why == ' ')
            {
                // Reds come before blacks, so three reds wins even if the other side went black. A
                // player's three reds with PCount == 3 came from the first three cards received
                // and counts as a natural.
                bool rp = Red3(s.P), rd = Red3(s.D), bp = Black3(s.P), bd = Black3(s.D);
                if (rp && rd) { why = 'T'; s.Result = "PUSH · BOTH HIT THREE REDS"; }
                else if (rp) { why = s.PCount == 3 ? 'N' : 'W'; s.Result = why == 'N' ? "NATURAL · THREE REDS OFF THE DEAL" : "THREE REDS · YOU WIN"; }
                else if (rd) { why = 'L'; s.Result = "DEALER HIT THREE REDS"; }
                else if (bp && bd) { why = 'T'; s.Result = "PUSH · BOTH WENT BLACK"; }
                else if (bp) { why = 'L'; s.Result = "THREE BLACKS · BUSTED"; }
                else if (bd) { why = 'W'; s.Result = "DEALER WENT THREE BLACKS · YOU WIN"; }
            }
            // After 400 undecided rounds the hand pushes, which bounds its length.
            if (why == ' ' && s.Rounds >= 400) { why = 'T'; s.Result = "PUSH · THE DEALER'S HAD ENOUGH"; }
            // With no result, the player moves again.
            if (why == ' ') { s.Phase = RPhase.You; return; }

            // The multiplier includes the returned stake. For example, a $10 bet with a win payout
            // of 2 pays $20, a net +$10; a push pays back $10, and a loss pays 0, which Pay skips.
            float payout = why == 'W' ? Plugin.LuxWinPayout.Value
                : why == 'N' ? Plugin.LuxNaturalPayout.Value
                : why == 'T' ? 1f : 0f;
            s.Won = s.Bet * payout;
            Pay(s.Won);
            s.Phase = RPhase.Done;
            // A push falls through to a greeting line.
            Vee(why == 'W' ? VeeWin : why == 'N' ? VeeBig : why == 'L' ? VeeLose : VeeHello);
            Plugin.L.LogInfo($"[lux] red race {why}: bet {s.Bet} paid {s.Won}");
            if (why == 'N' || why == 'W') Sfx.Home();
        }

        /// <summary>
        /// Rich-text card name for the move log; the joker is gold and reds are red.
        /// </summary>
        private static string Name(char c)
        {
            return c == 'R' ? "<color=" + UiKit.Hex(CardRed) + ">a red</color>"
                : c == 'J' ? "<color=" + LuxHex + ">the JOKER</color>" : "a black";
        }

        // A card tile: a faint empty slot until a card lands there.
        private static void CardTile(Transform row, char? c, bool fresh)
        {
            // A null card gives a faint placeholder, so a hand always shows three slots.
            var face = c == null ? new Color(1f, 1f, 1f, 0.05f)
                : c == 'R' ? CardRed : c == 'J' ? Joker : CardBlack;
            var card = UiKit.Img(row, "Card", face);
            UiKit.Size(card.gameObject, 74, 100);
            if (c == null) return;
            // The newest card gets a thicker gold strip along its bottom, and older cards a thin
            // grey one.
            var edge = UiKit.Img(card.transform, "Edge", fresh ? Lux : new Color(1f, 1f, 1f, 0.18f));
            var er = edge.rectTransform;
            er.anchorMin = new Vector2(0f, 0f); er.anchorMax = new Vector2(1f, 0f); er.pivot = new Vector2(0.5f, 0f);
            er.sizeDelta = new Vector2(0, fresh ? 4 : 2);
            string name = c == 'R' ? "RED" : c == 'J' ? "JOKER" : "BLACK";
            var l = UiKit.Text(card.transform, name, c == 'J' ? 14f : 15f, c == 'J' ? UiKit.Ink : Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            l.characterSpacing = 2f;
            UiKit.Stretch(l.rectTransform);
        }

        /// <summary>
        /// Draws one side of the race: the name, whether its refusal is left, three card slots and
        /// an ON TWO REDS or ON TWO BLACKS tag.
        /// </summary>
        private static void Hand(RectTransform content, string who, List<char> w, char? fresh, bool refuseLeft, bool hot)
        {
            var card = Apps.Card(content, highlight: hot);
            var head = Apps.Row(card, 8);
            var label = UiKit.Text(head, who, 13f, UiKit.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            label.characterSpacing = 3f;
            UiKit.Size(label.gameObject, flex: 1);
            UiKit.Text(head, refuseLeft ? "<color=" + UiKit.GreenHex + ">REFUSE READY</color>" : "<color=" + UiKit.MutedHex + ">REFUSE USED</color>", 11f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold);

            var cards = Centered(card, 10);
            int from = Math.Max(0, w.Count - 3);   // a fourth card before the dealer step trims: the newest three
            for (int i = from; i < from + 3; i++)
            {
                // Only the last slot is marked as fresh, and only when that side got a card this
                // round. Trimming keeps the newest card last.
                CardTile(cards, i < w.Count ? w[i] : (char?)null, fresh.HasValue && i == w.Count - 1);
            }
            // Reds are checked first, so a hand ending in red and joker shows as two reds.
            string tag = Tail(w, 2, IsRed) ? "<color=" + UiKit.Hex(CardRed) + ">ON TWO REDS</color>"
                : Tail(w, 2, c => c == 'B') ? "<color=#9AA0AA>ON TWO BLACKS</color>" : "";
            if (tag != "") { var l = UiKit.Text(card, tag, 11f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold); l.characterSpacing = 2f; }
        }

        /// <summary>
        /// Race screen. With no hand it shows the bet picker and the rules. After a result it shows
        /// the outcome, then the final table. Otherwise it shows the dealer, the deck, the player
        /// and the move buttons.
        /// </summary>
        private static void BuildRace(RectTransform content)
        {
            var s = _race;
            // The lobby button is locked while money is on the table.
            bool locked = s != null && s.Phase != RPhase.Done;
            Back(content, locked, "RED RACE");

            // Before the first deal only the betting screen is drawn.
            if (s == null)
            {
                VeeCard(content);
                BetPicker(content, false);
                BigButton(content, "DEAL  ·  " + Money(_bet), _bet, StartRace);
                var rules = Apps.Card(content);
                UiKit.Text(rules, "<b>HOW IT PLAYS</b>", color: Lux);
                UiKit.Text(rules,
                    $"<color={UiKit.DimHex}>You and the dealer take turns from one deck: <color={UiKit.Hex(CardRed)}>{DeckReds} red</color>, {DeckBlacks} black, <color={LuxHex}>1 joker</color>. Reds are scarce. Each of you keeps only your last three cards.\n\n" +
                    $"Three reds wins. Three blacks loses. The joker counts as red, never black.\n\n" +
                    $"Once per hand you can <b>refuse</b> blind: the card goes to the other side instead. The dealer gets one too, and it isn't dumb.\n\n" +
                    $"Both on two reds? It's a race: whoever's streak breaks first loses. Results are checked after both of you play.\n\n" +
                    $"Win pays {Plugin.LuxWinPayout.Value:0.#}x. Three reds off your first three cards pays {Plugin.LuxNaturalPayout.Value:0.#}x. Ties push.</color>", 12f);
                return;
            }

            // A finished hand draws its result block and the deal-again controls above the final
            // cards, then falls through to show them.
            if (s.Phase == RPhase.Done)
            {
                // Won includes the stake, so only an amount above the bet counts as a win. For
                // example, $10 bet and $10 paid reads as a push.
                bool won = s.Won > s.Bet;
                bool tie = Mathf.Approximately(s.Won, s.Bet);
                var res = Apps.Card(content, highlight: true);
                var rl = UiKit.Text(res, s.Result, 16f, won ? UiKit.Green : tie ? UiKit.TextMain : UiKit.Red, TextAlignmentOptions.Center, FontStyles.Bold);
                rl.characterSpacing = 2f;
                UiKit.Text(res, won ? $"+{Money(s.Won - s.Bet)}  (paid {Money(s.Won)})" : tie ? "Your bet comes back." : "-" + Money(s.Bet), color: UiKit.TextMain, align: TextAlignmentOptions.Center);
                BigButton(content, "DEAL AGAIN  ·  " + Money(_bet), _bet, StartRace);
                BetPicker(content, false);
                VeeCard(content);
            }

            Hand(content, "DEALER", s.D, s.NewD, s.DRef, false);

            var deck = Apps.Card(content);
            // Counts what is left in the deck, so the player can judge how scarce reds are.
            int nr = s.Deck.Count(c => c == 'R'), nb = s.Deck.Count(c => c == 'B'), nj = s.Deck.Count(c => c == 'J');
            UiKit.Text(deck, $"<color={UiKit.DimHex}>DECK {s.Deck.Count}</color>   <color={UiKit.Hex(CardRed)}>{nr} RED</color>   <color=#C8CCD4>{nb} BLACK</color>   " + (nj > 0 ? "<color=" + LuxHex + ">JOKER IN</color>" : "<color=#5a5a5a>JOKER OUT</color>"), 12f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            // The race banner shows only while the player is to move.
            if (Tail(s.P, 2, IsRed) && Tail(s.D, 2, IsRed) && s.Phase == RPhase.You)
                UiKit.Text(deck, "<color=" + UiKit.Hex(CardRed) + ">RED RACE · FIRST STREAK TO BREAK LOSES</color>", 13f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            if (s.Log != "") UiKit.Text(deck, s.Log.Trim(), 13f, align: TextAlignmentOptions.Center);

            Hand(content, "YOU  ·  BET " + Money(s.Bet), s.P, s.NewP, s.PRef, true);

            if (s.Phase != RPhase.Done)
            {
                var row = Centered(content);
                // The buttons are live only in phase You; during Wait they are drawn without
                // actions, so taps do nothing.
                bool yourMove = s.Phase == RPhase.You;
                Btn(row, "DRAW", Lux, yourMove ? () => PlayerMove(false) : (Action)null, h: 52, flex: 1, fg: UiKit.Ink, size: 18);
                Btn(row, s.PRef ? "REFUSE  ·  1 LEFT" : "REFUSED", CardRed, yourMove && s.PRef ? () => PlayerMove(true) : (Action)null, h: 52, flex: 1, fg: Color.white, size: 15);
                if (!yourMove)
                {
                    UiKit.Text(content, "<color=" + UiKit.DimHex + ">Dealer's move...</color>", 12f, align: TextAlignmentOptions.Center);
                }
            }
        }

        /// <summary>
        /// Advances a waiting race in two timed steps: first the dealer's move, then the check 0.55
        /// s later.
        /// </summary>
        private static void RaceTick()
        {
            var s = _race;
            if (s == null || s.Phase != RPhase.Wait || Time.unscaledTime < s.At) return;
            // Returns after the dealer moves, so the dealer's card is on screen before the result.
            if (s.Step == 1) { DealerMove(s); s.Step = 2; s.At = Time.unscaledTime + 0.55f; Version++; return; }
            CheckRound(s);
            Version++;
        }

        /// <summary>
        /// Advances every game on each call, each inside its own try. A failing race is dropped; a
        /// failing spin is settled through its normal done path; a failing blackjack round is
        /// refunded.
        /// </summary>
        private static void Animate(bool visible)
        {
            // The race is dropped with no refund.
            try { RaceTick(); } catch (Exception e) { Plugin.L.LogWarning("LUX race: " + e.Message); _race = null; }
            // A failing roulette spin is settled with its rolled result, so the stake is not left
            // charged with nothing to show.
            try { RouletteTick(visible); } catch (Exception e) { Plugin.L.LogWarning("LUX roulette: " + e.Message); if (_rouSpin) SpinDone(); }
            try { SlotsTick(); } catch (Exception e) { Plugin.L.LogWarning("LUX slots: " + e.Message); if (_spinning) PullDone(); }
            // BjRefund returns only what is on the table and resets the phase to Betting.
            try { BlackjackTick(); } catch (Exception e) { Plugin.L.LogWarning("LUX blackjack: " + e.Message); BjRefund(); }
            try { CrateTick(); } catch (Exception e) { Plugin.L.LogWarning("LUX crate: " + e.Message); if (_crateSpin) CrateDone(); }
            // Forget the live widgets the moment the panel closes: touching a stale
            // one after a rebuild is what kept throwing every second.
            if (!visible) { _reels = null; _wheelImg = null; _ballImg = null; _crateStrip = null; _bjHolder = null; }
        }

        /// <summary>
        /// Seats four shop owners and the player once; later calls return at once. Non-player
        /// venues with a named owner come first, and the fallback list fills the table up to four.
        /// </summary>
        private static void SitDown()
        {
            if (_seats != null) return;
            var pool = new List<(string name, string venue)>();
            try
            {
                // Each venue read has its own try, so one bad venue skips only itself. A failure
                // in the manager itself is logged, and the fallback still fills the seats.
                var vm = S.Get<VenueManager>()?._venues;
                for (int i = 0; vm != null && i < vm.Length; i++)
                {
                    var v = vm[i];
                    if (v == null) continue;
                    bool owned = false;
                    try { owned = v.PlayerOwned; } catch { }
                    if (owned) continue; // the player's own shop is not a seat at this table
                    string owner = null;
                    string venue = null;
                    try { owner = v.Owner?.DisplayedName; } catch { }
                    try { venue = v.GetName(); } catch { }
                    // Duplicate owner names are skipped, so one owner never takes two seats.
                    if (!string.IsNullOrWhiteSpace(owner) && pool.All(o => o.name != owner)) pool.Add((owner, venue ?? "a shop"));
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("LUX owners: " + e.Message); }
            // The fallback has six distinct names, so at least four seats can always be filled.
            foreach (var f in FallbackOwners)
            {
                if (pool.Count >= 4) break;
                var p = f.Split('|');
                if (pool.All(o => o.name != p[0])) pool.Add((p[0], p[1]));
            }
            // Ordering by a random key shuffles the pool, so the four opponents change between
            // saves.
            var picked = pool.OrderBy(_ => UnityEngine.Random.value).Take(4).ToList();
            // The player sits in index 2, the middle of the five spots on the felt art.
            _seats = new List<Seat>
            {
                new() { Name = picked[0].name, Venue = picked[0].venue, Style = UnityEngine.Random.value },
                new() { Name = picked[1].name, Venue = picked[1].venue, Style = UnityEngine.Random.value },
                new() { Name = "YOU", IsYou = true },
                new() { Name = picked[2].name, Venue = picked[2].venue, Style = UnityEngine.Random.value },
                new() { Name = picked[3].name, Venue = picked[3].venue, Style = UnityEngine.Random.value },
            };
            // The first seat greets the table when it is seated.
            Talk(_seats[0], Pick(new[] {
                "Look who's slumming it with us.",
                "Pull up a chair, rookie.",
                "You run a business too? Then you know how this feels."}));
        }

        /// <summary>
        /// Each entry is "name|venue" and is split on the bar in SitDown.
        /// </summary>
        private static readonly string[] FallbackOwners =
        {
            "Marisol Vega|Taco Truck", "Dex Okafor|Night Market", "Ruth Lindqvist|Corner Bakery",
            "Hiro Tanabe|Noodle Bar", "Big Sal|Sal's Slices", "Priya Nair|Spice Stop",
        };
        private static readonly string[] OwnerBust = { "Of course. Just like my Tuesday sales.", "Bust. Put it on my tab.", "I should've stayed in the kitchen.", "That's the rent money. Was." };
        private static readonly string[] OwnerBJ = { "BLACKJACK. Drinks are on... someone else.", "Twenty-one, baby. Better than my Yelp score.", "Now THAT'S a good night." };
        private static readonly string[] OwnerWin = { "I'll take it.", "Covers today's electric bill.", "See? Business acumen." };
        private static readonly string[] OwnerLose = { "The house always wins. Like my landlord.", "Ugh. Again.", "Deal me in, I'm getting it back." };
        private static readonly string[] OwnerChat = { "Foot traffic's dead on my block this week.", "Supplier raised prices again. Thieves.", "Anyone else getting raided lately? No? Just me?", "XENO charged me a fee for having a fee.", "My cook quit to drive deliveries.", "Corporate chains are eating us alive." };

        /// <summary>
        /// Adds a line to the table chatter, newest first, keeping at most three. Only the newest
        /// line is shown under the table.
        /// </summary>
        private static void Talk(Seat s, string line)
        {
            _talk.Insert(0, s.IsYou ? line : $"<color={LuxHex}>{First(s.Name)}</color>: {line}");
            if (_talk.Count > 3) _talk.RemoveAt(3);
        }

        /// <summary>
        /// The first word of a name, used in chatter and as the seat label.
        /// </summary>
        private static string First(string n) { return n.Split(' ')[0]; }

        // ---- deck + hand math ----
        private static void Shuffle()
        {
            // Six decks of 312 cards. A card value c stands for rank c % 13 and suit c / 13, so
            // each value 0..51 appears six times.
            _shoe = new List<int>();
            for (int d = 0; d < 6; d++) // a real casino shoe: 6 decks
                for (int c = 0; c < 52; c++) _shoe.Add(c);
            for (int i = _shoe.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (_shoe[i], _shoe[j]) = (_shoe[j], _shoe[i]);
            }
        }

        private static int Deal()
        {
            // An empty shoe is rebuilt and shuffled mid-round, so Deal never runs out.
            if (_shoe.Count == 0) Shuffle(); // shoe ends, a fresh 6-deck box is shuffled
            int c = _shoe[_shoe.Count - 1];
            _shoe.RemoveAt(_shoe.Count - 1);
            return c;
        }
        /// <summary>
        /// Rank 0 is the ace; ranks 9 to 12 are the ten and the face cards.
        /// </summary>
        private static int Rank(int c) { return c % 13; }
        /// <summary>
        /// Ace counts 11, ranks 9 to 12 count 10, others count rank + 1. For example, c = 22 has
        /// rank 9 and counts 10; c = 17 has rank 4 and counts 5.
        /// </summary>
        private static int Pts(int c) { int r = Rank(c); return r == 0 ? 11 : (r >= 9 ? 10 : r + 1); }

        /// <summary>
        /// Aces count 11 first, then drop to 1 one at a time while the total exceeds 21. For
        /// example, A,A,9 gives 31, then 21 with one ace still at 11, so soft 21. A,9,5 gives 25,
        /// then 15 hard.
        /// </summary>
        private static (int total, bool soft) Value(List<int> cards)
        {
            int v = 0, aces = 0;
            foreach (int c in cards) { v += Pts(c); if (Rank(c) == 0) aces++; }
            while (v > 21 && aces > 0) { v -= 10; aces--; }
            return (v, aces > 0); // soft == an ace still counted as 11
        }

        /// <summary>
        /// Blackjack needs exactly two cards that total 21 and did not come from a split, so a
        /// split ace with a ten counts as an ordinary 21.
        /// </summary>
        private static bool IsBJ(BHand h) { return h.Cards.Count == 2 && !h.FromSplit && Value(h.Cards).total == 21; }

        /// <summary>
        /// Rank name shown in the card corner.
        /// </summary>
        private static string RankName(int c)
        {
            int r = Rank(c);
            return r == 12 ? "K" : r == 11 ? "Q" : r == 10 ? "J" : r == 0 ? "A" : (r + 1).ToString();
        }

        // ---- game flow ----
        private static void BjDeal()
        {
            // Seats are set up on the first deal if the screen has not already done it.
            SitDown();
            // A new round may start only from betting or after a finished round.
            if (_bp != BPhase.Betting && _bp != BPhase.Done) return;
            if (_bjBet <= 0) { Notify.Push("LUX", "PLACE A BET", "Tap the chips to put money on your spot.", Lux); return; }
            // The player's chips are charged now, before any card is drawn. Owners play with no
            // wallet.
            if (!Take(_bjBet)) { Vee(VeeBroke); return; }
            // _bjStake tracks every dollar the player has on the table this round; a double or
            // split adds to it, and BjRefund returns it if the round is cut short.
            _bjStake = _bjBet;
            _bjLast = _bjBet;
            // The shoe is reshuffled below 78 cards, a quarter of the 312, so a full round does
            // not usually have to refill mid-deal.
            if (_shoe.Count < 78)
            {
                Shuffle();
                _talk.Insert(0, $"<color={UiKit.DimHex}>Dealer shuffles a fresh shoe.</color>");
            }
            _dealer.Clear();
            _holeShown = false;
            foreach (var s in _seats)
            {
                // Owners play with their own rough style: some work small, some go big.
                float stake = s.IsYou ? _bjBet : Mathf.Round(Mathf.Lerp(10f, 150f, s.Style * UnityEngine.Random.Range(0.5f, 1.0f)) / 5f) * 5f;
                s.Hands = new List<BHand> { new() { Bet = stake } };
                s.Active = 0;
            }
            // Dealing queues one action per card rather than drawing at once; BlackjackTick plays
            // them one by one.
            _bp = BPhase.Dealing;
            _bjSteps.Clear();
            // Classic deal order: one to each seat, the dealer, again, then hole card.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var s in _seats)
                {
                    var seat = s;
                    // Each queued action deals into the seat's first hand when it runs, not when
                    // it is queued.
                    _bjSteps.Enqueue(() => { seat.Hands[0].Cards.Add(Deal()); Sfx.Tap(); });
                }
                _bjSteps.Enqueue(() => { _dealer.Add(Deal()); Sfx.Tap(); });
            }
            // After both passes, AfterDeal checks for dealer blackjack and starts the seats.
            _bjSteps.Enqueue(AfterDeal);
            // The first card lands a quarter second after the tap.
            _bjNext = Time.unscaledTime + 0.25f;
            // Owners trash-talk between hands like anybody at a table.
            if (UnityEngine.Random.value < 0.3f)
            {
                // If the draw lands on the player's seat, nobody talks this round.
                var talker = _seats[UnityEngine.Random.Range(0, _seats.Count)];
                if (!talker.IsYou) Talk(talker, Pick(OwnerChat));
            }
            Version++;
        }

        /// <summary>
        /// Ends a round at once on a dealer blackjack, revealing the hole card; otherwise play
        /// begins from seat 0.
        /// </summary>
        private static void AfterDeal()
        {
            // The dealer only peeks when the upcard counts 10 or 11. For example, K up with an ace
            // in the hole gives 21, and every hand is settled immediately.
            if (Pts(_dealer[0]) >= 10 && Value(_dealer).total == 21) // dealer peeks for blackjack
            {
                _holeShown = true;
                _talk.Insert(0, "<color=" + UiKit.Hex(UiKit.Red) + ">Dealer has blackjack.</color>");
                Settle();
                return;
            }
            _turn = 0;
            _bp = BPhase.Seats;
            NextSeat();
        }

        /// <summary>
        /// Walks the seats from _turn. The player with blackjack is marked done and skipped, the
        /// player otherwise gets control, and an owner's decision is queued. When no seat is left,
        /// the dealer plays.
        /// </summary>
        private static void NextSeat()
        {
            while (_turn < _seats.Count)
            {
                var s = _seats[_turn];
                if (s.IsYou) { if (IsBJ(s.H)) { s.H.Done = true; _turn++; continue; } _bp = BPhase.You; Version++; return; }
                // Seats with all hands done are passed over.
                if (s.Hands.All(h => h.Done)) { _turn++; continue; } // already settled
                // Owner decisions are queued with a 0.6 s delay, so their cards appear one at a
                // time.
                _bjSteps.Enqueue(() => OwnerStep(s));
                _bjNext = Time.unscaledTime + 0.6f;
                _bp = BPhase.Seats;
                return;
            }
            DealerPlay();
        }

        // An owner's decision: basic strategy; only the bolder owners double down.
        private static void OwnerStep(Seat s)
        {
            // Plays one decision for the owner's current hand. A hit on a live hand queues the
            // next decision, and any finished hand moves the turn on.
            var h = s.H;
            // An owner blackjack stands at once, with a boast.
            if (IsBJ(h)) { h.Done = true; Talk(s, Pick(OwnerBJ)); _turn++; NextSeat(); return; }
            var (v, soft) = Value(h.Cards);
            int up = Pts(_dealer[0]);
            bool hit;
            // Soft totals hit through 17 and hit soft 18 against a 9, 10 or ace. Hard 17 and up
            // stand; 13 to 16 hit against 7 or more; 12 hits against 2, 3 or 7 and up; 11 and
            // under always hit.
            if (soft) hit = v <= 17 || (v == 18 && up >= 9);
            else if (v >= 17) hit = false;
            else if (v >= 13 && v <= 16) hit = up >= 7;
            else if (v == 12) hit = up < 4 || up > 6;
            else hit = true; // 11 and under always hits

            // Only owners with Style above 0.3 double: hard 11 always, hard 10 against an upcard
            // of 9 or less. The doubled hand takes exactly one card and ends.
            if (!soft && h.Cards.Count == 2 && (v == 11 || (v == 10 && up <= 9)) && s.Style > 0.3f)
            {
                h.Bet *= 2; h.Doubled = true; h.Cards.Add(Deal()); h.Done = true; Sfx.Tap();
                Talk(s, "Double down. Fortune favours the bold.");
                if (Value(h.Cards).total > 21) Talk(s, Pick(OwnerBust));
                _turn++; NextSeat(); Version++; return;
            }
            // A hit that busts ends the hand and moves on. A hit that survives queues the next
            // decision 0.55 s later. A stand, or a hard 21, moves on at once.
            if (hit && v < 21) { h.Cards.Add(Deal()); Sfx.Tap(); if (Value(h.Cards).total > 21) { h.Done = true; Talk(s, Pick(OwnerBust)); _turn++; NextSeat(); } else { _bjSteps.Enqueue(() => OwnerStep(s)); _bjNext = Time.unscaledTime + 0.55f; } }
            else { h.Done = true; _turn++; NextSeat(); }
            Version++;
        }

        /// <summary>
        /// The player's seat, or null before seating.
        /// </summary>
        private static Seat You => _seats?.FirstOrDefault(s => s.IsYou);

        /// <summary>
        /// Reaching 21 or busting stands automatically, so the player never has to tap STAND on a
        /// hand that cannot improve.
        /// </summary>
        private static void YouHit()
        {
            var h = You.H; h.Cards.Add(Deal()); Sfx.Tap();
            if (Value(h.Cards).total >= 21) YouStand();
        }

        /// <summary>
        /// Ends the current hand. After a split, the next hand becomes active and gets its second
        /// card when it has only one. After the last hand, play passes to the next seat.
        /// </summary>
        private static void YouStand()
        {
            var s = You;
            s.H.Done = true;
            // A split hand starts with a single card, and its second card is dealt only when play
            // reaches it.
            if (s.Active < s.Hands.Count - 1) { s.Active++; if (s.H.Cards.Count == 1) s.H.Cards.Add(Deal()); return; }
            _turn++;
            _bp = BPhase.Seats;
            NextSeat();
        }

        /// <summary>
        /// A double needs exactly two cards and enough cash to match the current hand's bet; this
        /// includes the second card of a split hand.
        /// </summary>
        private static bool CanDouble => _bp == BPhase.You && You.H.Cards.Count == 2 && Wallet() >= You.H.Bet;

        private static void YouDouble()
        {
            var h = You.H;
            if (!Take(h.Bet)) return; // the doubled cards only come with the money
            // The extra stake is recorded before play continues, so a closing mid-round refunds
            // both halves.
            _bjStake += h.Bet;
            // A doubled hand takes exactly one card and then stands.
            h.Bet *= 2; h.Doubled = true; h.Cards.Add(Deal()); Sfx.Tap();
            YouStand();
        }

        /// <summary>
        /// Cards split when their points match, so a king and a ten can split. Only one split is
        /// allowed, since it needs a single hand.
        /// </summary>
        private static bool CanSplit => _bp == BPhase.You && You.Hands.Count == 1 && You.H.Cards.Count == 2
            && Pts(You.H.Cards[0]) == Pts(You.H.Cards[1]) && Wallet() >= You.H.Bet;

        /// <summary>
        /// Splits the pair into two hands with equal bets. Each hand is marked FromSplit, so a 21
        /// there pays as an ordinary win.
        /// </summary>
        private static void YouSplit()
        {
            var s = You;
            var h = s.H;
            // The second bet is charged before any card moves, so a short wallet leaves the hand
            // untouched.
            if (!Take(h.Bet)) return; // the second hand only comes with the money
            _bjStake += h.Bet;
            var second = new BHand { Bet = h.Bet, FromSplit = true };
            second.Cards.Add(h.Cards[1]);
            h.Cards.RemoveAt(1);
            h.FromSplit = true;
            // The first hand gets its second card now; the second hand waits until YouStand
            // reaches it.
            h.Cards.Add(Deal());
            s.Hands.Add(second);
            // Split aces get one card each and both stand at once; play moves on without further
            // player input.
            if (Rank(h.Cards[0]) == 0) // split aces: one card each, then nothing
            {
                second.Cards.Add(Deal());
                h.Done = second.Done = true;
                _turn++;
                _bp = BPhase.Seats;
                NextSeat();
            }
            Sfx.Tap();
        }

        /// <summary>
        /// Queues the dealer's turn: the hole card is turned over, then either the dealer draws or
        /// the hands are settled directly when every hand at the table is bust or a blackjack.
        /// </summary>
        private static void DealerPlay()
        {
            _bp = BPhase.Dealer;
            _bjSteps.Enqueue(() => { _holeShown = true; Sfx.Tap(); });
            // Owners' hands count as well, so the dealer draws while any seat still has a hand to
            // beat.
            bool needsPlay = _seats.Any(s => s.Hands.Any(h => Value(h.Cards).total <= 21 && !IsBJ(h)));
            if (needsPlay) _bjSteps.Enqueue(DealerDraw);
            else _bjSteps.Enqueue(Settle);
            _bjNext = Time.unscaledTime + 0.6f;
            Version++;
        }

        /// <summary>
        /// Draws one card per queued step until the total reaches 17, then settles. A soft 17
        /// stands.
        /// </summary>
        private static void DealerDraw()
        {
            if (Value(_dealer).total < 17) // stands on 17, soft or not
            {
                _dealer.Add(Deal());
                Sfx.Tap();
                _bjSteps.Enqueue(DealerDraw);
                _bjNext = Time.unscaledTime + 0.6f;
            }
            else Settle();
        }

        /// <summary>
        /// Settles every hand at the table against the dealer. The multipliers include the stake:
        /// 2.5 is the bet back plus 3:2, 2 is even money, 1 is a push. Only the player's hands are
        /// paid; owners only react.
        /// </summary>
        private static void Settle()
        {
            _holeShown = true;
            int dv = Value(_dealer).total;
            // A dealer blackjack is any two-card 21.
            bool dBJ = _dealer.Count == 2 && dv == 21;
            float youNet = 0;
            foreach (var s in _seats)
                foreach (var h in s.Hands)
                {
                    int v = Value(h.Cards).total;
                    bool bj = IsBJ(h);
                    float pay;
                    // The order matters. A player blackjack beats everything except a dealer
                    // blackjack, a bust loses even if the dealer busts too, and a dealer blackjack
                    // beats every other 21. For example, a $20 blackjack against dealer 20 returns
                    // $50.
                    if (bj && !dBJ) { pay = 2.5f; h.Result = "BLACKJACK"; }
                    else if (v > 21) { pay = 0; h.Result = "BUST"; }
                    else if (dBJ) { pay = bj ? 1 : 0; h.Result = bj ? "PUSH" : "LOSE"; }
                    else if (dv > 21 || v > dv) { pay = 2; h.Result = "WIN"; }
                    else if (v == dv) { pay = 1; h.Result = "PUSH"; }
                    else { pay = 0; h.Result = "LOSE"; }
                    // For a doubled hand, Bet already holds the doubled stake.
                    h.Paid = h.Bet * pay;
                    // youNet sums the player's profit over both split hands. For example, one hand
                    // wins $10 and one loses $10, so the net is 0 and Vee says nothing new.
                    if (s.IsYou) { Pay(h.Paid); youNet += h.Paid - h.Bet; }
                    else if (h.Result == "WIN" && UnityEngine.Random.value < 0.25f) Talk(s, Pick(OwnerWin));
                    else if (h.Result == "LOSE" && UnityEngine.Random.value < 0.25f) Talk(s, Pick(OwnerLose));
                }
            _bp = BPhase.Done;
            // The table stake is cleared once paid, so a later refund cannot pay it again.
            _bjStake = 0;
            if (You.Hands.Any(h => h.Result == "BLACKJACK")) { Vee(VeeBig); Sfx.Home(); }
            else if (youNet > 0) { Vee(VeeWin); Sfx.Home(); }
            else if (youNet < 0) Vee(VeeLose);
            Plugin.L.LogInfo($"[lux] blackjack dealer {dv}: you net {youNet}");
            Version++;
        }

        // ---- BLACKJACK SCREEN ----
        private static void BlackjackTick()
        {
            // Rescales the felt on every tick, so it follows any change in panel width.
            BlackjackFit();
            // Runs one queued action per gap. Every executed step increments Version so the new
            // card shows.
            if (_bjSteps.Count == 0 || Time.unscaledTime < _bjNext) return;
            _bjSteps.Dequeue()();
            // An action that set _bjNext into the future, such as an owner's 0.55 s pause, keeps
            // its delay; otherwise the next step follows 0.28 s later.
            if (_bjSteps.Count > 0 && Time.unscaledTime >= _bjNext) _bjNext = Time.unscaledTime + 0.28f;
            Version++;
        }

        // Chips and hands are real money: never strand a bet mid-round.
        // Whatever is ON the table is handed back.
        private static bool BjBusy => _bp != BPhase.Betting && _bp != BPhase.Done;

        /// <summary>
        /// Refunds whatever the player has on the table if a round is live, then returns the table
        /// to betting and drops pending steps. Called on closing and when the blackjack tick
        /// throws.
        /// </summary>
        private static void BjRefund()
        {
            // Outside a live round, the chips on the spot have not been charged yet, so nothing is
            // paid.
            if (BjBusy && _bjStake > 0) { Pay(_bjStake); _bjStake = 0; }
            _bp = BPhase.Betting;
            _bjSteps.Clear();
        }

        // A playing card: rank in the corner and the suit in the middle, or the card back.
        private static Image PlayingCard(Transform row, int c, bool hidden, float w, float h)
        {
            // Face-down cards use the back art; the cream face is drawn otherwise.
            var card = UiKit.Img(row, "Card", hidden ? CardBack : new Color(0.97f, 0.96f, 0.92f));
            UiKit.Size(card.gameObject, w, h);
            if (hidden)
            {
                var back = UiKit.Cached("lux_cardback.png");
                // Without the back art, the back falls back to a purple card with gold LUX text.
                if (back != null) { card.sprite = back; card.color = Color.white; }
                else { var s = UiKit.Text(card.transform, "LUX", w * 0.28f, Lux, TextAlignmentOptions.Center, FontStyles.Bold); UiKit.Stretch(s.rectTransform); }
                return card;
            }
            // Suit index c / 13 % 4; odd suits are drawn red and even ones black. For example, c =
            // 20 has suit 1 and is red.
            var col = (c / 13 % 2 == 1) ? new Color(0.82f, 0.12f, 0.16f) : new Color(0.08f, 0.08f, 0.10f);
            var n = UiKit.Text(card.transform, RankName(c), w * 0.42f, col, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            UiKit.Stretch(n.rectTransform, w * 0.1f, 2f, 2f, 2f);
            var suit = UiKit.Img(card.transform, "Suit", col);
            // The suit sprite name takes one letter from a four-letter string indexed by suit.
            suit.sprite = UiKit.Cached($"lux_suit_{"shcd"[c / 13 % 4]}.png");
            suit.preserveAspect = true;
            suit.raycastTarget = false;
            var sr = suit.rectTransform;
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.38f);
            sr.sizeDelta = new Vector2(w * 0.5f, w * 0.5f);
            return card;
        }

        /// <summary>
        /// Text for a hand's total. While the hole card is hidden, only the upcard's points show. A
        /// soft total below 21 shows both counts, for example 7/17.
        /// </summary>
        private static string ValueText(List<int> cards, bool hideHole)
        {
            if (cards.Count == 0) return "";
            if (hideHole) return Pts(cards[0]).ToString();
            var (v, soft) = Value(cards);
            if (v > 21) return $"<color={UiKit.Hex(UiKit.Red)}>{v} BUST</color>";
            if (cards.Count == 2 && v == 21) return "<color=" + LuxHex + ">BLACKJACK</color>";
            // Soft 21 shows as plain 21, since the low count no longer matters.
            return soft && v < 21 ? $"{v - 10}/{v}" : v.ToString();
        }

        /// <summary>
        /// Colour-coded result label; any result other than those listed reads as LOSE.
        /// </summary>
        private static string ResultTag(BHand h)
        {
            return h.Result switch
            {
                null => "",
                "BLACKJACK" => "<color=" + LuxHex + ">BLACKJACK</color>",
                "WIN" => "<color=" + UiKit.GreenHex + ">WIN</color>",
                "PUSH" => "PUSH",
                "BUST" => "<color=" + UiKit.Hex(UiKit.Red) + ">BUST</color>",
                _ => "<color=" + UiKit.Hex(UiKit.Red) + ">LOSE</color>",
            };
        }

        /// <summary>
        /// Adds to the player's spot, capped at MaxBet. For example, $290 plus a $25 chip gives
        /// $300. Ignored while a round is live.
        /// </summary>
        private static void AddChip(int v)
        {
            if (BjBusy) return;
            _bjBet = Mathf.Min(MaxBet, _bjBet + v);
            Sfx.Tap();
        }

        /// <summary>
        /// Draws a stack of up to four chips coloured by the amount's tier, with the amount on the
        /// top chip. For example, $60 is tier 2 ($25 chips), ceil(2.4) = 3 chips.
        /// </summary>
        private static void ChipStack(Transform parent, float cx, float cy, float amount, float size)
        {
            if (amount <= 0) return;
            int tier = amount >= 100 ? 3 : amount >= 25 ? 2 : amount >= 5 ? 1 : 0;
            // Never fewer than one chip, so even $0.50 shows, and never more than four, so $300
            // shows as three black chips.
            int count = Mathf.Clamp(Mathf.CeilToInt(amount / Chips[tier]), 1, 4);
            for (int k = 0; k < count; k++)
            {
                var chip = UiKit.Img(At(parent, "Chip", cx, cy - k * 3, size, size), "C", ChipCol[tier]);
                chip.sprite = UiKit.Cached("lux_chip.png");
                UiKit.Stretch(chip.rectTransform);
                chip.raycastTarget = false;
                // Amounts of 1000 and up print in thousands, for example 1.5K.
                if (k == count - 1)
                    UiKit.Stretch(UiKit.Text(chip.transform, amount >= 1000 ? $"{amount / 1000f:0.#}K" : $"{amount:0}", size * 0.34f, tier == 0 ? UiKit.Ink : Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            }
        }

        private static void Bubble(Transform parent, float cx, float cy, string text, Color? col = null)
        {
            // Width grows with the text length, about 8 px per character, at least 26 px.
            var t = At(parent, "Bubble", cx, cy, Mathf.Max(26, text.Length * 8 + 10), 20);
            var bg = UiKit.Img(t, "B", new Color(0.03f, 0.02f, 0.1f, 0.9f));
            UiKit.Stretch(bg.rectTransform);
            bg.raycastTarget = false;
            var edge = bg.gameObject.AddComponent<Outline>();
            var c = col ?? NeonCyan;
            edge.effectColor = new Color(c.r, c.g, c.b, 0.6f);
            edge.effectDistance = new Vector2(1f, 1f);
            var l = UiKit.Text(bg.transform, text, 11f, col ?? Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(l.rectTransform);
        }

        /// <summary>
        /// Places a box by its centre in table coordinates measured from the top-left corner, with
        /// y counted downward.
        /// </summary>
        private static RectTransform At(Transform parent, string name, float cx, float cy, float w, float h)
        {
            var r = UiKit.Rect(name, parent);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(cx, -cy);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        private static readonly Color NeonCyan = new(0f, 0.92f, 1f);
        private static readonly Color NeonPink = new(1f, 0.25f, 0.8f);
        // Five spots around the top of the felt, in 380x300 table coordinates.
        private static readonly Vector2[] SpotPos =
        {
            new(37, 180), new(109, 219), new(190, 232), new(271, 219), new(343, 180),
        };
        /// <summary>
        /// Set by BuildBlackjack and read by BlackjackFit; nulled whenever the panel is rebuilt or
        /// hidden.
        /// </summary>
        private static RectTransform _bjHolder, _bjTable;
        private static UnityEngine.UI.LayoutElement _bjLE;
        /// <summary>
        /// The table art's design size. All spot and card positions are expressed in these
        /// coordinates before scaling.
        /// </summary>
        private const float TableW = 380f, TableH = 300f;

        /// <summary>
        /// Lays cards in an overlapping row centred on cx, each one 2 px higher than the last. For
        /// example, three cards at w = 36 step 15.12 apart, starting at cx - 15.12.
        /// </summary>
        private static void Fan(Transform parent, List<int> cards, float cx, float cy, float w, float h, int hideIndex = -1)
        {
            float step = w * 0.42f; // heavy overlap
            float width = step * (cards.Count - 1);
            for (int i = 0; i < cards.Count; i++)
            {
                // hideIndex shows that one card face down; the dealer passes 1 to hide the hole
                // card.
                var card = PlayingCard(At(parent, "Slot", cx - width / 2 + i * step, cy - i * 2, w, h), cards[i], i == hideIndex, w, h);
                UiKit.Stretch(card.rectTransform); // keep the card inside its slot box
                var edge = card.gameObject.AddComponent<Outline>();
                edge.effectColor = new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.55f);
                edge.effectDistance = new Vector2(1.2f, 1.2f);
            }
        }

        /// Table artwork and spots are laid out in fixed 380x300 coordinates, then
        /// the whole board is scaled to the panel, so the spots stay on the art on
        /// every screen size.
        private static void BuildBlackjack(RectTransform content)
        {
            // Seating happens on first view, so owner names and spots show before any deal.
            SitDown();
            // The lobby button is locked while a round holds money.
            Back(content, BjBusy, "BLACKJACK");

            _bjHolder = UiKit.Rect("TableHolder", content);
            _bjLE = UiKit.Size(_bjHolder.gameObject, height: TableH);
            var art = UiKit.Img(_bjHolder, "Table", Color.white);
            art.sprite = UiKit.Cached("lux_bj_table.png");
            art.raycastTarget = false;
            _bjTable = art.rectTransform;
            _bjTable.anchorMin = _bjTable.anchorMax = new Vector2(0.5f, 1f);
            _bjTable.pivot = new Vector2(0.5f, 1f);
            _bjTable.sizeDelta = new Vector2(TableW, TableH);

            var baize = art.transform; // felt-coordinates: y is measured DOWN from the top edge

            // Dealer's cards along the top of the felt; the hole card stays down until revealed.
            if (_dealer.Count > 0)
            {
                // The dealer's cards are centred at the top of the felt, with the second card face
                // down until revealed.
                Fan(baize, _dealer, 190, 50, 36, 50, _holeShown ? -1 : 1);
                // The bubble sits past the fan's right end and shows only the upcard's points
                // while the hole card is hidden.
                Bubble(baize, 220 + _dealer.Count * 8, 50, _holeShown ? Value(_dealer).total.ToString() : Pts(_dealer[0]).ToString(), NeonCyan);
            }

            // The banner names what is happening; Done is overwritten below with the result.
            string banner = _bp switch
            {
                BPhase.Betting => _bjBet > 0 ? "" : "PLACE YOUR BETS",
                BPhase.Dealing => "DEALING",
                BPhase.Seats => First(_seats[Math.Min(_turn, _seats.Count - 1)].Name).ToUpper() + " IS PLAYING",
                BPhase.You => "YOUR MOVE",
                BPhase.Dealer => "DEALER'S TURN",
                _ => "",
            };
            if (_bp == BPhase.Done)
            {
                var y = You;
                // The net uses Paid minus Bet per hand, so a split with one win and one loss shows
                // PUSH.
                float net = y.Hands.Sum(h => h.Paid - h.Bet);
                banner = y.Hands.Any(h => h.Result == "BLACKJACK") ? $"<color={LuxHex}>BLACKJACK!  +{Money(net)}</color>"
                    : net > 0 ? $"<color={UiKit.GreenHex}>YOU WIN  +{Money(net)}</color>"
                    : net < 0 ? $"<color={UiKit.Hex(UiKit.Red)}>DEALER WINS  -{Money(-net)}</color>" : "PUSH";
            }

            // One spot per seat; the seat whose turn it is glows pink.
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                var pos = SpotPos[i];
                // The spot glows for the player during their move, and for an owner while its turn
                // is being played.
                bool hot = (_bp == BPhase.You && s.IsYou) || (_bp == BPhase.Seats && _turn == i);
                var spot = UiKit.Img(At(baize, "Spot", pos.x, pos.y, s.IsYou ? 48 : 40, s.IsYou ? 48 : 40), "S",
                    hot ? NeonPink : (s.IsYou ? Lux : NeonCyan));
                spot.sprite = UiKit.Cached("lux_bj_spot.png");
                UiKit.Stretch(spot.rectTransform);
                // The player's spot is a button only between rounds; each tap adds the selected
                // chip.
                if (s.IsYou && !BjBusy)
                {
                    spot.raycastTarget = true;
                    UiKit.MakeButton(spot.gameObject, spot, () => { AddChip(_chip); Version++; });
                }
                // Between rounds, the player's spot shows the chips being built; during and after
                // a round every spot shows its hands' bets, doubles included.
                float onSpot = s.IsYou && !BjBusy && _bp != BPhase.Done
                    ? _bjBet : s.Hands.Sum(h => h.Bet);
                // Before any card lands, owners show no chips and the player shows the pending
                // bet.
                if (s.Hands.Count == 0 || s.Hands[0].Cards.Count == 0) onSpot = s.IsYou ? _bjBet : 0;
                ChipStack(baize, pos.x, pos.y, onSpot, s.IsYou ? 30 : 24);
                var nm = UiKit.Text(At(baize, "Name", pos.x, pos.y + (s.IsYou ? 32 : 28), 86, 14), s.IsYou ? "<color=" + LuxHex + ">YOU</color>" : First(s.Name).ToUpper(), 9f, new Color(0.6f, 0.95f, 1f, 0.9f), TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(nm.rectTransform);

                // Main hand and split hand side by side.
                for (int hi = 0; hi < s.Hands.Count; hi++)
                {
                    var h = s.Hands[hi];
                    if (h.Cards.Count == 0) continue;
                    float sz = s.IsYou ? 32f : 24f, cardH = s.IsYou ? 45f : 34f;
                    // Split hands sit 34 px to either side of the spot; a single hand is centred
                    // over it.
                    float x = pos.x + (s.Hands.Count > 1 ? (hi == 0 ? -34 : 34) : 0);
                    float y = pos.y - (s.IsYou ? 60 : 50);
                    Fan(baize, h.Cards, x, y, sz, cardH);
                    var (v, soft) = Value(h.Cards);
                    // Once settled, the result replaces the total. Unsettled hands show BJ, BUST,
                    // a soft pair of totals or the plain total.
                    string tag = h.Result switch { "BLACKJACK" => "BJ", "WIN" => "WIN", "PUSH" => "PUSH", "BUST" => "BUST", { } => "LOSE", _ => IsBJ(h) ? "BJ" : v > 21 ? "BUST" : soft && v < 21 ? $"{v - 10}/{v}" : v.ToString() };
                    var col = h.Result == "WIN" || h.Result == "BLACKJACK" || (h.Result == null && IsBJ(h)) ? Lux
                        : h.Result == "LOSE" || h.Result == "BUST" || v > 21 ? new Color(1f, 0.4f, 0.4f) : Color.white;
                    // The arrow appears only when the player has split and marks the hand being
                    // played.
                    bool active = s.IsYou && _bp == BPhase.You && hi == s.Active && s.Hands.Count > 1;
                    Bubble(baize, x, y + cardH / 2 + 10, (active ? "> " : "") + tag, col);
                }
            }

            // Status strip under the table.
            if (banner != "")
            {
                var strip = UiKit.Img(content, "Status", new Color(0.05f, 0.03f, 0.12f, 0.95f));
                UiKit.Size(strip.gameObject, height: 30f);
                var edge = UiKit.Img(strip.transform, "Edge", NeonPink);
                var er = edge.rectTransform;
                er.anchorMin = new Vector2(0, 0); er.anchorMax = new Vector2(1, 0); er.pivot = new Vector2(0.5f, 0);
                er.sizeDelta = new Vector2(0, 2);
                var label = UiKit.Text(strip.transform, banner, 14f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(label.rectTransform);
                label.characterSpacing = 3f;
            }
            if (_talk.Count > 0) UiKit.Text(content, _talk[0], 12f, align: TextAlignmentOptions.Center);

            // During the player's move only the action buttons are drawn. DOUBLE and SPLIT are
            // disabled when CanDouble or CanSplit fails.
            if (_bp == BPhase.You)
            {
                var row = Centered(content, 10);
                RoundBtn(row, "HIT", Lux, () => YouHit());
                RoundBtn(row, "STAND", new Color(0.85f, 0.25f, 0.30f), () => YouStand());
                RoundBtn(row, "DOUBLE", new Color(0.25f, 0.6f, 0.95f), CanDouble ? (Action)(() => YouDouble()) : null);
                RoundBtn(row, "SPLIT", new Color(0.6f, 0.4f, 0.95f), CanSplit ? (Action)(() => YouSplit()) : null);
                return;
            }

            // While owners or the dealer play, betting is hidden so no chips can be added
            // mid-round.
            if (BjBusy)
            {
                UiKit.Text(content, "<color=" + UiKit.DimHex + ">Round in progress...</color>", 12f, align: TextAlignmentOptions.Center);
                return;
            }

            // Tap a chip to bet it (it becomes the chip the spot adds too).
            var palette = Centered(content, 8);
            for (int i = 0; i < Chips.Length; i++)
            {
                int v = Chips[i];
                bool sel = _chip == v;
                var chip = UiKit.Img(palette, "Chip", ChipCol[i], true);
                chip.sprite = UiKit.Cached("lux_chip.png");
                UiKit.Size(chip.gameObject, sel ? 52 : 44, sel ? 52 : 44);
                UiKit.Stretch(UiKit.Text(chip.transform, "$" + v, sel ? 14f : 12f, i == 0 ? UiKit.Ink : Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
                // Tapping a chip both selects it for the spot and adds it to the bet at once.
                UiKit.MakeButton(chip.gameObject, chip, () => { _chip = v; AddChip(v); Version++; });
            }
            var lineA = Apps.Row(content, 6);
            // CLEAR only resets the pending chips; nothing has been charged yet.
            Btn(lineA, "CLEAR", UiKit.PillOn, _bjBet > 0 ? () => _bjBet = 0 : (Action)null, flex: 1, h: 34, fg: UiKit.TextMain, size: 12);
            // REBET restores the last charged bet, capped at MaxBet.
            Btn(lineA, _bjLast > 0 ? "REBET " + Money(_bjLast) : "REBET", UiKit.PillOn, _bjLast > 0 ? () => _bjBet = Mathf.Min(MaxBet, _bjLast) : (Action)null, flex: 1, h: 34, fg: UiKit.TextMain, size: 12);
            // With no chips down the deal button has no action. With chips but too little cash,
            // BigButton shows it red.
            BigButton(content, _bjBet > 0 ? "DEAL  ·  " + Money(_bjBet) : "TAP CHIPS TO BET", _bjBet, _bjBet > 0 ? (System.Action)BjDeal : null);
            UiKit.Text(content, "<color=" + UiKit.MutedHex + ">Blackjack pays 3:2 · Dealer stands on 17 · Double any two · Split once</color>", 10f, align: TextAlignmentOptions.Center);
            VeeCard(content);
        }

        /// <summary>
        /// A round action button. With no action it is drawn at 35% brightness, and taps do
        /// nothing.
        /// </summary>
        private static void RoundBtn(Transform parent, string label, Color col, Action a)
        {
            var b = UiKit.Img(parent, "Round", a != null ? col : new Color(col.r * 0.35f, col.g * 0.35f, col.b * 0.35f), a != null);
            b.sprite = UiKit.Circle();
            UiKit.Size(b.gameObject, 70, 70);
            UiKit.Stretch(UiKit.Text(b.transform, label, 12f, a != null ? Color.white : UiKit.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            // Each tap increments Version after the action, so the result shows.
            if (a != null) UiKit.MakeButton(b.gameObject, b, () => { a(); Version++; });
        }

        /// Scale the table art to the panel width so its 380x300 layout coordinates
        /// stay on the felt.
        private static void BlackjackFit()
        {
            try
            {
                if (_bjHolder == null || _bjTable == null) return;
                // The table only shrinks and never grows past its design size. For example, a 300
                // px holder gives a scale of 0.789 and a reserved height of 237 px.
                float w = _bjHolder.rect.width;
                // Widths under 10 px mean the layout has not run yet, so no scale is applied.
                if (w < 10f) return;
                float s = Mathf.Min(1f, w / TableW);
                // The 0.005 tolerance stops the scale and the layout height being set again on
                // every tick.
                if (Mathf.Abs(_bjTable.localScale.x - s) > 0.005f)
                {
                    _bjTable.localScale = new Vector3(s, s, 1f);
                    _bjLE.preferredHeight = TableH * s;
                }
            }
            catch { _bjHolder = null; }
        }

        // ---- ROULETTE ----
        private static readonly int[] Wheel =
        {
            0, 32, 15, 19, 4, 21, 2, 25, 17, 34, 6, 27, 13, 36, 11, 30, 8, 23, 10, 5, 24, 16, 33, 1, 20,
            14, 31, 9, 22, 18, 29, 7, 28, 12, 35, 3, 26,
        };

        /// <summary>
        /// The red numbers of the table; 0 is green and every other number is black.
        /// </summary>
        private static readonly HashSet<int> Reds = new() { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };

        private static Color NumColor(int n)
        {
            return n == 0 ? new Color(0.1f, 0.55f, 0.25f) : Reds.Contains(n) ? CardRed : CardBlack;
        }

        /// <summary>
        /// Chip values shared by roulette and blackjack. Index i lines up with ChipCol[i] and with
        /// the tier used in ChipStack and the table cells.
        /// </summary>
        private static readonly int[] Chips = { 1, 5, 25, 100 };
        private static readonly Color[] ChipCol = { new(0.92f, 0.92f, 0.95f), new(0.86f, 0.20f, 0.25f), new(0.20f, 0.70f, 0.35f), new(0.12f, 0.12f, 0.14f) };
        /// <summary>
        /// The selected chip, shared by both tables.
        /// </summary>
        private static int _chip = 1;

        // key: "nN" for a number, "red|black|odd|even|low|high|d1|d2|d3|c1|c2|c3"
        private static readonly Dictionary<string, int> _bets = new();
        /// <summary>
        /// Every placed chip in order, with the amount actually placed, so Undo removes exactly
        /// what the last tap added.
        /// </summary>
        private static readonly List<(string key, int amt)> _undo = new();

        /// <summary>
        /// Sum of all stakes on the table; this is what Spin charges and what MaxBet caps.
        /// </summary>
        private static int TableTotal => _bets.Values.Sum();

        /// <summary>
        /// Number keys match only their number. Zero beats every outside bet. For example, 14 wins
        /// n14, red, even, low, d2 and c2, since 14 % 3 = 2.
        /// </summary>
        private static bool Wins(string key, int n)
        {
            if (key.StartsWith("n")) return int.Parse(key.Substring(1)) == n;
            if (n == 0) return false;
            return key switch
            {
                "red" => Reds.Contains(n), "black" => !Reds.Contains(n),
                "odd" => n % 2 == 1, "even" => n % 2 == 0,
                "low" => n <= 18, "high" => n >= 19,
                "d1" => n <= 12, "d2" => n >= 13 && n <= 24, "d3" => n >= 25,
                "c1" => n % 3 == 1, "c2" => n % 3 == 2, "c3" => n % 3 == 0,
                _ => false,
            };
        }

        /// <summary>
        /// Returns include the stake. For example, a $5 straight-up win returns $180 (35:1 plus the
        /// $5), a $10 dozen returns $30, and $10 on red returns $20.
        /// </summary>
        private static int Pays(string key)
        {
            return key.StartsWith("n") ? 36 : (key[0] == 'd' || key[0] == 'c') ? 3 : 2;
        }

        /// <summary>
        /// Readable name of a bet for the result line.
        /// </summary>
        private static string Label(string key)
        {
            return key.StartsWith("n") ? key.Substring(1) : key switch
            {
                "red" => "RED", "black" => "BLACK", "odd" => "ODD", "even" => "EVEN",
                "low" => "1-18", "high" => "19-36",
                "d1" => "1ST 12", "d2" => "2ND 12", "d3" => "3RD 12",
                "c1" => "COL 1", "c2" => "COL 2", "c3" => "COL 3",
                _ => key,
            };
        }

        /// <summary>
        /// Adds the selected chip to a cell, trimmed so the table never exceeds MaxBet. For
        /// example, with $290 down and a $25 chip selected, only $10 is placed and the undo entry
        /// records $10.
        /// </summary>
        private static void PlaceChip(string key)
        {
            if (_rouSpin) return;
            int room = MaxBet - TableTotal;
            if (room <= 0) { Notify.Push("LUX", "TABLE MAX", "The table limit is " + Money(MaxBet) + ".", Lux); return; }
            int chip = Mathf.Min(_chip, room); // the last chip is trimmed to the table limit
            int had = _bets.TryGetValue(key, out int cur) ? cur : 0;
            _bets[key] = had + chip;
            _undo.Add((key, chip));
            Sfx.Tap();
        }

        /// <summary>
        /// Removes the last placement's recorded amount; a cell that reaches zero is deleted so the
        /// table total and chip drawing ignore it.
        /// </summary>
        private static void Undo()
        {
            if (_undo.Count == 0) return;
            var (key, amt) = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            if (_bets.TryGetValue(key, out int cur)) { cur -= amt; if (cur <= 0) _bets.Remove(key); else _bets[key] = cur; }
        }

        /// <summary>
        /// Clears the table and the undo history together, so Undo cannot restore cleared chips.
        /// </summary>
        private static void ClearBets()
        {
            _bets.Clear();
            _undo.Clear();
        }

        /// <summary>
        /// Snapshot of the bets of the last spin, kept through SpinDone's clear for REBET.
        /// </summary>
        private static Dictionary<string, int> _lastBets = new();
        private static bool _rouSpin;
        /// <summary>
        /// The amount charged for the spin in flight; RefundAll repays it on closing.
        /// </summary>
        private static float _rouBet;
        /// <summary>
        /// -1 means no spin has been settled yet.
        /// </summary>
        private static float _rouWon = -1f;
        /// <summary>
        /// The pocket of the spin in flight, chosen when the spin starts.
        /// </summary>
        private static int _rouResult = -1;
        private static string _rouLast = "";
        private static readonly List<int> _history = new();
        /// <summary>
        /// Real time the current spin began. It also anchors the idle drift after the spin, so the
        /// wheel keeps turning from where it stopped.
        /// </summary>
        private static float _spinT0;
        private static float _wheelBase;         // wheel angle when this spin (or the last rest) began
        private static float _ballFrom;          // ball angle (wheel-local) at release
        private static float _ballDelta;         // total ball travel
        private static float _wheelExtra;        // wheel travel this spin
        /// <summary>
        /// -1 while spinning or before the first spin. Otherwise it holds the winning pocket's
        /// angle, and the ball rides that pocket while idle.
        /// </summary>
        private static float _restOffset = -1f;  // where the ball lives while idle
        private const float SpinTime = 6.5f;
        /// <summary>
        /// Idle drift in degrees per second. Over a 6.5 s spin that is 91 degrees, the constant
        /// Spin and RouletteTick use.
        /// </summary>
        private const float IdleDeg = 14f;
        private static Image _wheelImg, _ballImg;
        /// <summary>
        /// Read by RouletteTick for the ball radius; set by BuildRoulette.
        /// </summary>
        private static RectTransform _wheelBox;
        private static RectTransform _tableHolder, _tableFelt;
        private static LayoutElement _tableLE;

        /// <summary>
        /// Wheel angle from the base, the steady drift and the spin's extra turn. During a spin the
        /// extra turn eases in quadratically; at rest it stays at its full value.
        /// </summary>
        private static float WheelAngle(float now)
        {
            float u = now - _spinT0;
            float extra = _rouSpin ? _wheelExtra * Ease(Mathf.Clamp01(u / SpinTime), 2.0f) : _wheelExtra;
            return _wheelBase + IdleDeg * u + extra; // the wheel drifts while it waits
        }
        /// <summary>
        /// Ease-out curve: fast at first, slowing to a stop at u = 1.
        /// </summary>
        private static float Ease(float u, float p) { return 1f - Mathf.Pow(1f - u, p); }

        /// <summary>
        /// Starts a spin. The whole table is charged, the pocket is chosen, and the ball path is
        /// set so it lands on that pocket as the wheel stops.
        /// </summary>
        private static void Spin()
        {
            if (_rouSpin) return;
            int total = TableTotal;
            if (total <= 0) { Notify.Push("LUX", "NO BETS", "Tap the table to put chips down first.", Lux); return; }
            // Nothing changes if the charge fails, so the chips stay down.
            if (!Take(total)) { Vee(VeeBroke); return; }
            float now = Time.unscaledTime;
            // The new spin starts from the wheel's current drifting angle, so there is no jump.
            float cur = WheelAngle(now);
            // The ball restarts from where it sits now, measured the same way RouletteTick draws
            // it; with no ball shown yet it starts at 0.
            float bOld = _restOffset >= 0 ? (_restOffset - cur) : 0f; // where the ball sits on the wheel now
            _wheelBase = cur;
            _spinT0 = now;
            // The wheel turns an extra 540 to 900 degrees over the spin, on top of the drift.
            _wheelExtra = 540f + UnityEngine.Random.Range(0f, 360f);
            // The result is drawn uniformly from the 37 pockets before any animation, so the
            // animation only shows it.
            _rouResult = Wheel[UnityEngine.Random.Range(0, Wheel.Length)];

            // Wheel angle at the end of the spin; the ball travels three full laps
            // and then on to the winning pocket.
            float wheelEnd = _wheelBase + 91f + _wheelExtra;
            // The wheel will have turned by base + 91 + extra at the end. The ball's remaining
            // offset to the pocket is folded into 0..360; for example, -30 becomes 330.
            float aEnd = ((Pocket(_rouResult) - wheelEnd - bOld) % 360f + 360f) % 360f;
            _ballFrom = bOld;
            // Three full laps are added, so the ball always travels at least 1080 degrees.
            _ballDelta = aEnd + 1080f;
            // The resting ball is released for the duration of the spin.
            _restOffset = -1f;

            _rouBet = total;
            _rouSpin = true;
            _rouWon = -1;
            // The bets are copied before SpinDone clears them, so REBET can restore them.
            _lastBets = new Dictionary<string, int>(_bets);
            Vee(new[] { "No more bets.", "Round and round she goes...", "Come on, lucky number.", "Ball's in the air, babe." });
            Version++;
        }

        // Angle of a number's pocket on the wheel art, 360/37 degrees apart, pocket 0 at 0deg.
        private static float Pocket(int n) { return Array.IndexOf(Wheel, n) * 9.72973f; }

        /// <summary>
        /// Settles the spin: each winning cell pays its stake times Pays, the ball is parked on the
        /// winning pocket, the history and the result line are updated, and the table is cleared.
        /// </summary>
        private static void SpinDone()
        {
            _rouSpin = false;
            float payout = 0;
            var hits = new List<string>();
            foreach (var kv in _bets)
                if (Wins(kv.Key, _rouResult)) { payout += kv.Value * Pays(kv.Key); hits.Add(Label(kv.Key)); }
            // payout includes the stakes on winning cells. For example, $10 on red and $5 on 14,
            // with 14 winning, gives 20 + 180 = $200, a net +$185.
            _rouWon = payout;
            Pay(payout);
            // From now on the ball rides this pocket while the wheel drifts.
            _restOffset = Pocket(_rouResult);
            _history.Insert(0, _rouResult);
            // The latest result is kept first, with at most 12.
            if (_history.Count > 12) _history.RemoveAt(12);
            string rname = _rouResult == 0 ? "GREEN" : Reds.Contains(_rouResult) ? "RED" : "BLACK";
            // Up to four winning bets are named. A payout below the table total still counts as a
            // hit line, with a negative net.
            _rouLast = payout > 0
                ? $"{_rouResult} {rname}  ·  {string.Join(", ", hits.Take(4))} HIT  ·  {(payout >= _rouBet ? "+" : "-")}{Money(Math.Abs(payout - _rouBet))}"
                : $"{_rouResult} {rname}  ·  NOTHING HIT  ·  -{Money(_rouBet)}";
            // A return of ten times the stake or more counts as big; any net profit counts as a
            // win.
            if (payout >= _rouBet * 10) { Vee(VeeBig); Sfx.Home(); }
            else if (payout > _rouBet) { Vee(VeeWin); Sfx.Home(); }
            else Vee(VeeLose);
            Plugin.L.LogInfo($"[lux] roulette {_rouResult}: table {_rouBet} paid {payout}");
            // The placed bets are cleared after settlement; _lastBets keeps a copy for REBET.
            _bets.Clear();
            _undo.Clear();
            Version++;
        }

        /// Ends the spin on time, then moves the wheel and ball while visible.
        private static void RouletteTick(bool visible)
        {
            // Ends a spin once SpinTime has passed, even while the panel is hidden. Only when
            // visible does it fit the felt and place the wheel and ball.
            float now = Time.unscaledTime;
            if (_rouSpin && now - _spinT0 >= SpinTime)
            {
                // 91 degrees of drift are subtracted because _spinT0 stays as the drift anchor.
                // WheelAngle at spin end then equals the angle where the wheel stopped, and the
                // drift continues from there with no jump.
                _wheelBase = WheelAngle(_spinT0 + SpinTime) - 91f; // keep the wheel where it stopped
                _wheelExtra = 0f;
                SpinDone();
            }
            // UI only from here: the widgets may already have been destroyed with the panel.
            if (!visible || _wheelImg == null) return;
            try
            {
                // Fit the felt to the panel width.
                if (_tableHolder != null && _tableFelt != null && _tableHolder.rect.width > 10f)
                {
                    // The felt's design width is 376 px; it only ever shrinks to fit.
                    float sc = Mathf.Min(1f, _tableHolder.rect.width / 376f);
                    if (Mathf.Abs(_tableFelt.localScale.x - sc) > 0.005f)
                    {
                        _tableFelt.localScale = new Vector3(sc, sc, 1f);
                        // The reserved height follows the scale, so the table's layout slot
                        // matches the shrunken felt.
                        _tableLE.preferredHeight = 416f * sc;
                    }
                }
            }
            catch { _tableHolder = null; }
            try
            {
                float a = WheelAngle(now);
                _wheelImg.rectTransform.localEulerAngles = new Vector3(0, 0, a);

                if (_ballImg != null)
                {
                    // Before layout has run, the wheel box is assumed to be its built 262 px.
                    float boxW = _wheelBox.rect.width > 10f ? _wheelBox.rect.width : 262f;
                    float r = boxW * 0.5f;        // the ball rides the outer rim
                    float bOff; float rim;
                    if (_rouSpin)
                    {
                        float u = Mathf.Clamp01((now - _spinT0) / SpinTime);
                        // The ball eases out slightly harder than the wheel (2.4 against 2.0), so
                        // it slows into the pocket late in the spin.
                        bOff = _ballFrom + _ballDelta * Ease(u, 2.4f);
                        // Decelerating, bouncing and settling onto the pocket
                        float k = Mathf.InverseLerp(0.62f, 0.90f, u);
                        // The ball's radius falls from 0.90 to 0.62 of the wheel between 62% and
                        // 90% of the spin, with a shrinking bounce on top. Before and after that
                        // span it stays at the end values.
                        rim = Mathf.Lerp(0.90f, 0.62f, k)
                            + (k > 0f && k < 1f ? Mathf.Abs(Mathf.Sin(k * 18f)) * 0.04f * (1f - k) : 0f);
                    }
                    else { bOff = _restOffset - a; rim = 0.62f; }
                    float rad = bOff * Mathf.Deg2Rad;
                    // Angle 0 is at the top. At a radius fraction of 0.62 the ball sits in the
                    // pocket ring.
                    _ballImg.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)) * r * rim;
                }
            }
            catch { _wheelImg = null; _ballImg = null; }
        }

        /// <summary>
        /// Builds the wheel, the result tile, the history, the chip palette, the betting grid and
        /// the spin controls. While a spin runs, every input is drawn disabled.
        /// </summary>
        private static void BuildRoulette(RectTransform content)
        {
            // The lobby button is locked during a spin, so the stake cannot be left mid-spin.
            Back(content, _rouSpin, "ROULETTE");

            var holder = UiKit.Rect("WheelHolder", content);
            UiKit.Size(holder.gameObject, height: 270);
            var wheelBox = UiKit.Rect("Wheel", holder);
            wheelBox.anchorMin = wheelBox.anchorMax = new Vector2(0.5f, 0.5f);
            wheelBox.pivot = new Vector2(0.5f, 0.5f);
            wheelBox.sizeDelta = new Vector2(262, 262);
            _wheelBox = wheelBox;
            _wheelImg = UiKit.Img(wheelBox, "Disc", Color.white);
            _wheelImg.sprite = UiKit.Cached("lux_wheel.png");
            UiKit.Stretch(_wheelImg.rectTransform);

            _ballImg = UiKit.Img(wheelBox, "Ball", Color.white);
            _ballImg.sprite = UiKit.Cached("lux_ball.png");
            var br = _ballImg.rectTransform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(14, 14);
            // No ball shows until the first spin; after it, the ball stays parked on the last
            // pocket.
            _ballImg.gameObject.SetActive(_rouSpin || _restOffset >= 0);

            // The big result tile shows only between spins, so a new spin does not reveal the old
            // number.
            if (_history.Count > 0 && !_rouSpin)
            {
                var res = UiKit.Img(holder, "Result", NumColor(_history[0]));
                var rr = res.rectTransform;
                rr.anchorMin = rr.anchorMax = new Vector2(1f, 1f);
                rr.pivot = new Vector2(1f, 1f);
                rr.anchoredPosition = new Vector2(-6, -6);
                rr.sizeDelta = new Vector2(52, 40);
                UiKit.Stretch(UiKit.Text(res.transform, _history[0].ToString(), 22f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
            }
            // One tick right away places the wheel and ball at their current angles, so a fresh
            // panel does not flash them at zero.
            RouletteTick(true);

            // The first history entry is already on the big tile, so the strip shows the rest.
            if (_history.Count > 1)
            {
                var hist = Centered(content, 3f);
                foreach (int n in _history.Skip(1))
                {
                    var c = UiKit.Img(hist, "H", NumColor(n));
                    UiKit.Size(c.gameObject, 26, 20);
                    UiKit.Stretch(UiKit.Text(c.transform, n.ToString(), 10f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
                }
            }
            if (_rouLast != "" && !_rouSpin)
                UiKit.Text(Apps.Card(content, highlight: true), _rouLast, 14f, _rouWon > _rouBet ? UiKit.Green : _rouWon > 0 ? UiKit.TextMain : UiKit.Red, TextAlignmentOptions.Center, FontStyles.Bold);
            VeeCard(content);

            // Chips, then the table flush with them.
            var palette = Centered(Apps.Card(content));
            for (int i = 0; i < Chips.Length; i++)
            {
                int v = Chips[i];
                bool sel = _chip == v;
                // Chips only select here; chips are placed by tapping cells.
                var c = UiKit.Img(palette, "Chip", ChipCol[i], !_rouSpin); // dead while the wheel's live
                c.sprite = UiKit.Cached("lux_chip.png");
                UiKit.Size(c.gameObject, sel ? 50 : 42, sel ? 50 : 42);
                UiKit.Stretch(UiKit.Text(c.transform, "$" + v, sel ? 14f : 12f, i == 0 ? UiKit.Ink : Color.white, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
                if (!_rouSpin) UiKit.MakeButton(c.gameObject, c, () => { _chip = v; Version++; });
            }
            UiKit.Size(UiKit.Text(palette, "<size=60%><color=" + UiKit.DimHex + ">ON TABLE</color></size>\n" + Money(TableTotal), 18f, Lux, TextAlignmentOptions.Center, FontStyles.Bold).gameObject, 80, flex: -1);
            Table(content);
            var lineR = Apps.Row(content, 6);
            Btn(lineR, "UNDO", UiKit.PillOn, !_rouSpin && _undo.Count > 0 ? Undo : (Action)null, flex: 1, h: 36, fg: UiKit.TextMain, size: 12);
            Btn(lineR, "CLEAR", UiKit.PillOn, !_rouSpin && _bets.Count > 0 ? ClearBets : (Action)null, flex: 1, h: 36, fg: UiKit.TextMain, size: 12);
            Btn(lineR, "REBET", UiKit.PillOn, !_rouSpin && _lastBets.Count > 0 ? Rebet : (Action)null, flex: 1, h: 36, fg: UiKit.TextMain, size: 12);
            BigButton(content, "SPIN  ·  " + Money(TableTotal), TableTotal, TableTotal > 0 ? (System.Action)Spin : null, _rouSpin, "NO MORE BETS");
        }

        /// <summary>
        /// Restores the last spin's bets, each as one undo step. Nothing is charged until Spin,
        /// which checks the wallet.
        /// </summary>
        private static void Rebet()
        {
            ClearBets();
            foreach (var kv in _lastBets) { _bets[kv.Key] = kv.Value; _undo.Add((kv.Key, kv.Value)); }
        }

        /// <summary>
        /// Builds the betting grid in fixed 368x404 coordinates inside a 376x412 felt, which
        /// RouletteTick scales to the panel. The outside bets take the left column, the dozens the
        /// next one, and the numbers three columns from x = 112.
        /// </summary>
        private static void Table(RectTransform content)
        {
            var holder = UiKit.Rect("TableHolder", content);
            _tableLE = UiKit.Size(holder.gameObject, height: 416);
            _tableHolder = holder;
            var felt = UiKit.Img(holder, "Felt", new Color(0.04f, 0.32f, 0.16f));
            var fr = felt.rectTransform;
            _tableFelt = fr;
            fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 1f);
            fr.pivot = new Vector2(0.5f, 1f);
            fr.sizeDelta = new Vector2(376, 412);
            fr.anchoredPosition = new Vector2(0, -2);
            var grid = UiKit.Rect("Grid", felt.transform);
            grid.anchorMin = grid.anchorMax = new Vector2(0.5f, 1f);
            grid.pivot = new Vector2(0.5f, 1f);
            grid.sizeDelta = new Vector2(368, 404);
            grid.anchoredPosition = new Vector2(0, -4);

            var bg = new Color(0.05f, 0.42f, 0.22f);
            // Zero spans all three number columns above row 1.
            Cell("n0", "0", NumColor(0), 112, 0, 256, 30, 15f);
            for (int row = 0; row < 12; row++)
                for (int col = 0; col < 3; col++)
                {
                    // Row r holds 3r+1 to 3r+3, so the first column holds 1, 4, 7 and so on,
                    // matching c1's n % 3 == 1.
                    int n = row * 3 + col + 1;
                    Cell("n" + n, n.ToString(), NumColor(n), 112 + col * 86, 34 + row * 28, 84, 26, 14f);
                }
            for (int col = 0; col < 3; col++)
                Cell("c" + (col + 1), "2 TO 1", bg, 112 + col * 86, 370, 84, 30, 11f);
            for (int row = 0; row < 3; row++)
                Cell("d" + (row + 1), row == 0 ? "1ST 12" : row == 1 ? "2ND 12" : "3RD 12", bg, 58, 34 + row * 28 * 4, 50, 110, 12f, true);
            var outside = new[] { ("low", "1-18"), ("even", "EVEN"), ("red", "RED"), ("black", "BLACK"), ("odd", "ODD"), ("high", "19-36") };
            for (int i = 0; i < 6; i++)
            {
                var (key, label) = outside[i];
                var c = key == "red" ? CardRed : key == "black" ? CardBlack : bg;
                // Each outside bet spans two number rows, so the six cover all twelve.
                Cell(key, label, c, 0, 34 + i * 28 * 2, 54, 54, 11f, true);
            }
            Place(UiKit.Text(grid, "<color=#cfe8d6>36x · 3x · 2x</color>", 9f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Normal).rectTransform, 0, 0, 108, 30);

            // One betting cell on the grid: the last winner lights up, chips show the stake.
            void Cell(string key, string label, Color fill, float x, float y, float w, float h, float size = 13f, bool vertical = false)
            {
                // A cell lights up as the last winner only between spins and only until new chips
                // go down.
                bool hit = !_rouSpin && _history.Count > 0 && Wins(key, _history[0]) && _rouLast != "" && _bets.Count == 0;
                var b = UiKit.Img(grid, "Cell", fill, !_rouSpin);
                Place(b.rectTransform, x, y, w, h);
                if (hit) UiKit.Stretch(UiKit.Img(b.transform, "Hit", new Color(1f, 0.85f, 0.3f, 0.35f)).rectTransform);
                var l = UiKit.Text(b.transform, label, size, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(l.rectTransform);
                if (vertical) l.rectTransform.localEulerAngles = new Vector3(0, 0, 90);
                if (_bets.TryGetValue(key, out int amt) && amt > 0)
                {
                    // The chip colour follows the stake's tier: $100 and up black, $25 and up
                    // green, $5 and up red, otherwise white.
                    int tier = amt >= 100 ? 3 : amt >= 25 ? 2 : amt >= 5 ? 1 : 0;
                    var chip = UiKit.Img(b.transform, "Chip", ChipCol[tier]);
                    chip.sprite = UiKit.Cached("lux_chip.png");
                    chip.raycastTarget = false;
                    var cr = chip.rectTransform;
                    cr.anchorMin = cr.anchorMax = new Vector2(1f, 0.5f);
                    cr.pivot = new Vector2(1f, 0.5f);
                    cr.sizeDelta = new Vector2(24, 24);
                    cr.anchoredPosition = new Vector2(-2, 0);
                    var cl = UiKit.Text(chip.transform, amt.ToString(), 9f, tier == 0 ? UiKit.Ink : Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
                    UiKit.Stretch(cl.rectTransform);
                }
                // Cells take taps only between spins.
                if (!_rouSpin) UiKit.MakeButton(b.gameObject, b, () => { PlaceChip(key); Version++; });
            }
        }

        /// <summary>
        /// Positions a rect by its top-left corner, with y measured down from the parent's top
        /// edge.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        // shared
        private static Image Btn(Transform parent, string label, Color bg, Action a, float w = -1, float h = 40f, float flex = -1, Color? fg = null, float size = 14f)
        {
            // A null action draws the button at 45% brightness with no raycast, so it ignores
            // taps.
            var b = UiKit.Img(parent, "Btn", a != null ? bg : new Color(bg.r * 0.45f, bg.g * 0.45f, bg.b * 0.45f, bg.a), a != null);
            UiKit.Size(b.gameObject, w, h, flex);
            var l = UiKit.Text(b.transform, label, size, fg ?? (a != null ? UiKit.Ink : UiKit.TextDim), TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(l.rectTransform);
            // Every tap increments Version after running the action, so screens do not need to do
            // it themselves.
            if (a != null) UiKit.MakeButton(b.gameObject, b, () => { a(); Version++; });
            return b;
        }

        /// <summary>
        /// A row whose children are centred rather than packed to the left.
        /// </summary>
        private static RectTransform Centered(Transform parent, float spacing = 8f)
        {
            var row = Apps.Row(parent, spacing);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            return row;
        }

        /// <summary>
        /// Fixed vertical gap in a card.
        /// </summary>
        private static void Space(Transform p, float h) { UiKit.Size(UiKit.Rect("Space", p).gameObject, height: h); }

        // ---- Locked (before doors open) ----
        private static void Locked(RectTransform content)
        {
            // Shown outside opening hours, unless last call is active; it has no controls.
            var card = Apps.Card(content);
            Space(card, 30);
            var logo = UiKit.Img(card, "Logo", new Color(1f, 1f, 1f, 0.35f));
            logo.sprite = UiKit.Cached("lux_header.png");
            logo.preserveAspect = true;
            UiKit.Size(logo.gameObject, height: 90);
            var l = UiKit.Text(card, "<color=" + UiKit.RedHex + ">CLOSED</color>", 18f, UiKit.TextMain, TextAlignmentOptions.Center, FontStyles.Bold);
            l.characterSpacing = 8f;
            Space(card, 16);
            UiKit.Text(card, "<color=" + UiKit.DimHex + ">The doors open twice a day, never at the same time.\nWe'll text you. Don't text back.</color>", 14f, align: TextAlignmentOptions.Center);
            Space(card, 30);
            UiKit.Text(card, "<color=" + UiKit.MutedHex + ">Casinos are illegal in Nivalis.\nThe city says winning is too easy a way out.</color>", 11f, align: TextAlignmentOptions.Center);
        }

        // ---- COMMON: bet picker ----
        private static void BetPicker(Transform parent, bool locked)
        {
            // Every step is clamped to MinBet..MaxBet. For example, $5 minus 10 stays at $1. A
            // locked picker draws the same buttons with no actions.
            var row = Centered(Apps.Card((RectTransform)parent), 6);
            Action minus = locked ? null : () => _bet = Mathf.Clamp(_bet - 10, MinBet, MaxBet);
            Action minusOne = locked ? null : () => _bet = Mathf.Clamp(_bet - 1, MinBet, MaxBet);
            Action plusOne = locked ? null : () => _bet = Mathf.Clamp(_bet + 1, MinBet, MaxBet);
            Action plus = locked ? null : () => _bet = Mathf.Clamp(_bet + 10, MinBet, MaxBet);
            Btn(row, "-10", UiKit.PillOn, minus, 46, 34, fg: UiKit.TextMain, size: 14);
            Btn(row, "-1", UiKit.PillOn, minusOne, 40, 34, fg: UiKit.TextMain, size: 14);
            var num = UiKit.Text(row, "<size=60%><color=" + UiKit.DimHex + ">BET</color></size>\n" + Money(_bet), 20f, Lux, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Size(num.gameObject, 84, flex: -1);
            Btn(row, "+1", UiKit.PillOn, plusOne, 40, 34, fg: UiKit.TextMain, size: 14);
            Btn(row, "+10", UiKit.PillOn, plus, 46, 34, fg: UiKit.TextMain, size: 14);
            // MAX bets the floored wallet, capped at MaxBet and never below MinBet. For example,
            // $0.40 gives $1, and BigButton then shows that it cannot be covered.
            Btn(row, "MAX", UiKit.PillOn,
                locked ? null : (Action)(() => _bet = Mathf.Clamp(Mathf.Min(MaxBet, Mathf.FloorToInt(Wallet())), MinBet, MaxBet)),
                50, 34, fg: UiKit.TextMain, size: 14);
        }

        /// <summary>
        /// Header row for each game. The back button is disabled while money is in play, so a round
        /// cannot be abandoned.
        /// </summary>
        private static void Back(Transform parent, bool locked, string title)
        {
            var row = Apps.Row(parent);
            Btn(row, "<  LOBBY", UiKit.PillOff,
                locked ? (Action)null : () =>
            {
                _game = Game.Lobby;
                Vee(VeeHello); // a fresh line from the barker with the lobby
            }, 110, 30, fg: UiKit.TextMain, size: 12);
            var t = UiKit.Text(row, title, 16f, Lux, TextAlignmentOptions.Right, FontStyles.Bold);
            t.characterSpacing = 4f;
            UiKit.Size(t.gameObject, flex: 1);
        }

        // Big action button; turns red and dead when the wallet can't cover the cost.
        private static void BigButton(Transform parent, string label, float cost, Action a, bool busy = false, string busyLabel = null)
        {
            var wrap = Centered(parent);
            // The wallet check runs at build time. Take still checks the wallet again when tapped.
            bool can = Wallet() >= cost;
            // While busy the button only shows the busy label and takes no taps.
            if (busy) Btn(wrap, busyLabel ?? "...", Lux, null, h: 52, flex: 1, fg: UiKit.Ink, size: 17);
            else if (!can) Btn(wrap, "NOT ENOUGH CASH  ·  " + Money(cost), UiKit.Red, null, h: 52, flex: 1, fg: UiKit.TextMain, size: 15);
            else Btn(wrap, label, Lux, a, h: 52, flex: 1, fg: UiKit.Ink, size: 17);
        }

        // ---- LOBBY ----
        private static void Lobby(RectTransform content)
        {

            // Vee's card, then the bet, then the games.
            VeeCard(content);
            // The lobby bet is the same _bet that the race, slots and crate use.
            BetPicker(content, false);
            GameCard("BLACKJACK", "lux_thumb_blackjack.png", "FULL TABLE", "Sit in with the city's other shop owners. Dealer stands on 17, blackjack pays 3:2, double and split.", CardRed, Game.Blackjack);
            GameCard("ROULETTE", "lux_thumb_roulette.png", "EUROPEAN", "Real wheel, real table. Stack chips on numbers, colours, dozens or columns. Straight up pays 36x.", Lux, Game.Roulette);
            GameCard("FRIDGE SLOTS", "lux_thumb_slots.png", "3 REELS", "Green to gold. The rarer the ingredient, the bigger the pay. Three gold pays 700x.", UiKit.Green, Game.Slots);
            GameCard("PRODUCE CRATE", "lux_thumb_crate.png", "CASE OPENING", "Crack a crate of fruit and veg. Green is pocket change, gold is rent money.", new Color(1f, 0.4f, 0.75f), Game.Crate);

            void GameCard(string name, string thumb, string tag, string desc, Color col, Game g)
            {
                // The whole card is the button; it only switches screens, and charges nothing.
                var row = Apps.Row(Apps.Card(content, () => { _game = g; Version++; }), 10);
                var t = UiKit.Img(row, "Thumb", Color.white);
                t.sprite = UiKit.Cached(thumb);
                t.preserveAspect = true;
                UiKit.Size(t.gameObject, 112, 70);
                var info = UiKit.Rect("Info", row);
                UiKit.Size(info.gameObject, flex: 1);
                var vl = info.gameObject.AddComponent<VerticalLayoutGroup>();
                vl.childControlHeight = true;
                vl.childControlWidth = true;
                vl.childForceExpandHeight = false;
                vl.spacing = 2f;
                var ti = UiKit.Text(info, $"<color={UiKit.Hex(col)}>{name}</color>  <size=60%><color={UiKit.DimHex}>{tag}</color></size>", 18f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
                ti.characterSpacing = 2f;
                UiKit.Text(info, $"<color={UiKit.DimHex}>{desc}</color>", 11f);
            }
        }

        // ================= BLACKJACK =================
        private static readonly List<int> _dealer = new();
        /// <summary>
        /// False from the deal until the dealer's turn or a dealer blackjack; it makes the second
        /// dealer card render face down.
        /// </summary>
        private static bool _holeShown;
        /// <summary>
        /// Betting and Done allow new chips and a deal; every other phase counts as busy for
        /// refunds and rebuilds.
        /// </summary>
        private static BPhase _bp = BPhase.Betting;
        /// <summary>
        /// Empty at start, so the first BjDeal sees fewer than 78 cards and shuffles.
        /// </summary>
        private static List<int> _shoe = new();
        /// <summary>
        /// Index of the seat being played; it reaches the seat count once every seat is done.
        /// </summary>
        private static int _turn;
        /// <summary>
        /// Unscaled time at which BlackjackTick may run the next queued step.
        /// </summary>
        private static float _bjNext;
        /// <summary>
        /// Pending actions, run one at a time by BlackjackTick. Dealing, owner moves and the dealer
        /// all go through here, so the table animates card by card.
        /// </summary>
        private static readonly Queue<Action> _bjSteps = new();
        /// <summary>
        /// Table chatter, newest first, at most three lines.
        /// </summary>
        private static readonly List<string> _talk = new();
        private static float _bjStake; // chips for THIS hand, refundable if the round is cut short
        /// <summary>
        /// _bjBet is the uncharged bet built from chips between rounds; _bjLast is the last charged
        /// bet, for REBET.
        /// </summary>
        private static int _bjBet, _bjLast;

        // Five seats, you in the middle (seat 2). The others are the city's shop
        // owners playing their own stakes; no money changes hands between you.
        // Phases: betting (pick a chip, tap your spot) -> dealing -> seats -> you -> dealer -> done.

        private enum BPhase { Betting, Dealing, Seats, You, Dealer, Done }

        // =================================================================
        // PRODUCE CRATE and FRIDGE SLOTS: symbols are the game's own ingredients,
        // with their icons, names and base prices.
        private class Food { public Sprite Icon; public string Name; public float Price; }

        /// <summary>
        /// A crate entry: its food, its tier from 0 (common) to 4 (gold), and the multiplier of the
        /// crate price it returns.
        /// </summary>
        private class CrateItem { public Food Food; public int Tier; public float Mult; }

        /// <summary>
        /// All usable ingredients sorted by price, and the produce subset sorted the same way. Both
        /// are built once by LookFoods.
        /// </summary>
        private static List<Food> _foods, _produce;

        /// <summary>
        /// A food counts as produce when its lower-cased name contains any of these as a substring.
        /// </summary>
        private static readonly string[] ProduceWords =
        {
            "apple", "banana", "orange", "lemon", "lime", "grape", "berry", "cherry", "melon", "peach", "pear", "plum",
            "mango", "pineapple", "kiwi", "coconut", "avocado", "fig", "pomegranate", "papaya", "fruit", "tomato",
            "potato", "carrot", "onion", "garlic", "lettuce", "cabbage", "pepper", "chili", "cucumber", "corn",
            "pumpkin", "squash", "eggplant", "mushroom", "broccoli", "spinach", "bean", "pea", "radish", "beet",
            "celery", "leek", "ginger", "kale", "zucchini", "olive", "herb", "basil", "salad", "veg", "yam", "turnip",
            "scallion", "shallot", "lemongrass", "cilantro", "parsley", "mint",
        };
        /// <summary>
        /// Any of these substrings vetoes produce, even when a produce word also matches.
        /// </summary>
        private static readonly string[] NotProduce =
        {
            "sauce", "soda", "wine", "bread", "noodle", "coffee", "juice", "oil", "vinegar", "paste", "powder", "flour",
            "syrup", "beer", "tea", "milk", "cake", "black pepper", "pepperoni", "chips", "jam", "pie", "candy",
            "dried", "pickled", "can ", "canned", "barley", "rice", "soy",
        };

        /// <summary>
        /// Collects every ingredient with an icon and a name once per session, then sorts by base
        /// price. The produce list feeds the crate, and the full list feeds the slots.
        /// </summary>
        private static void LookFoods()
        {
            if (_foods != null) return;
            _foods = new List<Food>();
            _produce = new List<Food>();
            try
            {
                // Every ingredient the economy knows, with an icon and a readable name.
                var types = S.Get<EconomyManager>()?.itemTypes;
                var seen = new HashSet<string>();
                for (int i = 0; types != null && i < types.Length; i++)
                {
                    var t = types[i];
                    if (t == null) continue;
                    bool ing = false; Sprite ic = null; float price = 0; string name = null;
                    try { ing = t.isIngredient; ic = t.Icon; price = t.basePrice; name = Shop.ItemName(t); } catch { }
                    // Non-ingredients, entries without icon or name, and repeated names are
                    // skipped.
                    if (!ing || ic == null || string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                    var f = new Food { Icon = ic, Name = name.ToUpperInvariant(), Price = price };
                    _foods.Add(f);
                    // Crates ship produce. Match on the food's own name, exclude
                    // condiments and other non-produce ingredients.
                    string low = name.ToLowerInvariant();
                    // For example, a name containing "tomato" counts as produce unless it also
                    // contains "sauce".
                    bool isProduce = ProduceWords.Any(w => low.Contains(w))
                        && !NotProduce.Any(w => low.Contains(w));
                    if (isProduce) _produce.Add(f);
                }
                // Sorting by price lets the slots and crate order symbols from cheapest to
                // dearest.
                _foods = _foods.OrderBy(f => f.Price).ToList();
                // With fewer than eight produce matches, the crate uses every ingredient.
                if (_produce.Count < 8) _produce = new List<Food>(_foods); // too few matched: use everything
                _produce = _produce.OrderBy(f => f.Price).ToList();
                Plugin.L.LogInfo($"[lux] {_foods.Count} foods, crate uses: {string.Join(", ", _produce.Select(p => p.Name))}");
            }
            catch (Exception e) { Plugin.L.LogWarning("LUX foods: " + e.Message); }
        }

        // Slot symbols, cheapest to dearest: roll weights (out of 100) and payouts.
        private static readonly int[] Weights = { 30, 24, 18, 12, 8, 5, 3 };
        /// <summary>
        /// Three-of-a-kind multipliers by symbol, stake included. For example, three of symbol 0
        /// has a 0.3³ = 2.7% chance and returns 7x.
        /// </summary>
        private static readonly float[] Three = { 7, 11, 18, 36, 72, 180, 700 };
        /// <summary>
        /// Any-pair multipliers by the paired symbol. Below 1 they return part of the stake; for
        /// example, a $10 pair of symbol 0 returns $5.
        /// </summary>
        private static readonly float[] Two = { .5f, .5f, 1f, 1f, 2f, 3f, 6f };

        /// <summary>
        /// One colour per slot symbol, from green for the cheapest to gold for the dearest; used on
        /// frames, glows and pay table rows.
        /// </summary>
        private static readonly Color[] SymColors =
        {
            new(0.25f, 0.85f, 0.4f), new(0.2f, 0.8f, 0.8f), new(0.3f, 0.5f, 1f), new(0.62f, 0.35f, 1f),
            new(1f, 0.3f, 0.68f), new(1f, 0.5f, 0.15f), new(1f, 0.8f, 0.2f),
        };

        // Icons and names come from the game's ingredients; Fallback names stand in
        // when there are too few of them.
        private static Sprite[] _icons;
        /// <summary>
        /// Names used when there are fewer than seven ingredients; the icons then stay null and the
        /// reels show coloured tiles with text.
        /// </summary>
        private static readonly string[] Fallback = { "BREAD", "EGG", "CHEESE", "FISH", "STEAK", "TRUFFLE", "CAVIAR" };
        private static string[] _iconNames;

        /// <summary>
        /// Picks seven slot symbols once, spread evenly through the price-sorted ingredients. For
        /// example, 25 foods give indexes 0, 4, 8, 12, 16, 20 and 24.
        /// </summary>
        private static void LookIcons()
        {
            if (_icons != null) return; // built once
            LookFoods();
            _icons = new Sprite[7];
            _iconNames = (string[])Fallback.Clone();
            // Seven symbols spread evenly from the cheapest ingredient to the dearest.
            if (_foods != null && _foods.Count >= 7)
                for (int i = 0; i < 7; i++) { var f = _foods[Mathf.RoundToInt(i * (_foods.Count - 1) / 6f)]; _icons[i] = f.Icon; _iconNames[i] = f.Name; }
        }

        /// <summary>
        /// An ingredient icon; without a sprite, a tinted tile shows up to six letters of the name.
        /// </summary>
        private static void Icon(Transform parent, Sprite s, string fallback, Color tint, float size, bool raycast = false)
        {
            var i = UiKit.Img(parent, "Icon", s != null ? Color.white : tint, raycast);
            if (s != null) { i.sprite = s; i.preserveAspect = true; }
            UiKit.Size(i.gameObject, size, size);
            if (s == null) UiKit.Stretch(UiKit.Text(i.transform, fallback.Length > 6 ? fallback.Substring(0, 6) : fallback, 11f, UiKit.Ink, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);
        }

        /// <summary>
        /// Walks the cumulative weights, which total 100. For example, r = 60 passes 30 and 54 and
        /// stops below 72, giving symbol 2.
        /// </summary>
        private static int RollSym()
        {
            int r = UnityEngine.Random.Range(0, 100), acc = 0;
            for (int i = 0; i < 7; i++) { acc += Weights[i]; if (r < acc) return i; }
            return 0;
        }

        /// <summary>
        /// The symbols the reels currently show; they flicker during a spin and end on _final.
        /// </summary>
        private static readonly int[] _reel = { 0, 1, 2 };
        private static bool _spinning;
        private static float _slotBet, _slotStart;
        private static float _slotWon = -1;
        private static int _slotKind; // 0 nothing, 1 win, 2 big three, 3 near miss

        /// <summary>
        /// Charges the bet and rolls all three results up front. SlotsTick only animates toward
        /// them and then calls PullDone.
        /// </summary>
        private static void Pull()
        {
            if (_spinning) return;
            if (!Take(_bet)) { Vee(VeeBroke); return; }
            _slotBet = _bet;
            _spinning = true;
            _slotWon = -1;
            _slotStart = Time.unscaledTime;
            // Results are set right after this, so the animation knows where each reel must stop.
            _slotKind = 0;
            // The result is rolled with the lever.
            for (int i = 0; i < 3; i++) _final[i] = RollSym();
            Version++;
        }

        /// <summary>
        /// Next flicker time for the reels still spinning, about every 60 ms.
        /// </summary>
        private static float _nextFlick;
        /// <summary>
        /// When the last result landed; the win pulse runs for 4 s from here.
        /// </summary>
        private static float _flashAt = -99f;
        private static int[] _final = new int[3];

        /// <summary>
        /// Three of a kind pays Three, any pair pays Two for the paired symbol, anything else pays
        /// 0. For example, [2,5,2] pays Two[2] = 1, the stake back.
        /// </summary>
        private static float SlotPay(int[] f)
        {
            if (f[0] == f[1] && f[1] == f[2]) return Three[f[0]];
            if (f[0] == f[1] || f[0] == f[2]) return Two[f[0]];
            if (f[1] == f[2]) return Two[f[1]];
            return 0;
        }

        /// <summary>
        /// Settles the pull: the multiplier is paid, the reels are set to the results, and the
        /// result is classified for its text, sound and Vee's line.
        /// </summary>
        private static void PullDone()
        {
            _spinning = false;
            float m = SlotPay(_final);
            _slotWon = _slotBet * m;
            Pay(_slotWon);
            for (int i = 0; i < 3; i++) _reel[i] = _final[i];
            bool three = _final[0] == _final[1] && _final[1] == _final[2];
            int high = _final.Count(x => x >= 5);
            // Kind 2 is three of a symbol 3 or higher; kind 1 is any return above the stake; kind
            // 3 is a losing or break-even spin with two or more reels on symbol 5 or 6. For
            // example, [5,6,1] pays 0 and counts as a near miss.
            _slotKind = (three && _final[0] >= 3) ? 2 : m > 1 ? 1 : (!three && high >= 2) ? 3 : 0;
            _flashAt = Time.unscaledTime;
            // Half-back and money-back pairs get their own wording, since they are not net wins.
            _slotLast = m <= 0 ? (_slotKind == 3 ? $"SO CLOSE · -{Money(_slotBet)}" : $"NOTHING · -{Money(_slotBet)}")
                : three ? $"THREE {_iconNames[_final[0]]} · {m:0.#}x · +{Money(_slotWon - _slotBet)}"
                : m < 1 ? $"PAIR · HALF BACK ({Money(_slotWon)})"
                : m == 1 ? "PAIR · MONEY BACK"
                : $"PAIR · {m:0.#}x · +{Money(_slotWon - _slotBet)}";
            if (_slotKind == 2) { Vee(VeeBig); Sfx.Home(); }
            else if (_slotKind == 1) { Vee(VeeWin); Sfx.Home(); }
            else if (_slotKind == 3) Vee(VeeClose);
            else if (UnityEngine.Random.value < 0.4f) Vee(VeeLose);
            Plugin.L.LogInfo($"[lux] slots {_final[0]}{_final[1]}{_final[2]}: bet {_slotBet} paid {_slotWon}");
            Version++;
        }

        /// <summary>
        /// Draws one reel as a symbol. Without an icon it shows a tier-coloured tile with up to six
        /// letters. The glow strengthens with the symbol index.
        /// </summary>
        private static void SetReel(int i, int sym)
        {
            if (_reels == null || _reels[i] == null) return;
            try
            {
                if (_icons[sym] != null) { _reels[i].sprite = _icons[sym]; _reels[i].color = Color.white; _reelTxt[i].text = ""; }
                else { _reels[i].sprite = null; _reels[i].color = SymColors[sym]; _reelTxt[i].text = _iconNames[sym].Substring(0, Mathf.Min(6, _iconNames[sym].Length)); }
                var tc = SymColors[sym];
                _frames[i].color = tc;
                _glows[i].color = new Color(tc.r, tc.g, tc.b, 0.18f + sym * 0.04f);
            }
            catch { _reels = null; }
        }

        private static string _slotLast = "";

        private static Image[] _reels, _frames, _glows;
        private static TextMeshProUGUI[] _reelTxt;

        /// <summary>
        /// Builds three reels with frame, glow, icon and text, the result line, the bet controls
        /// and a pay table from dearest to cheapest. The reels start on the symbols last shown.
        /// </summary>
        private static void BuildSlots(RectTransform content)
        {
            LookIcons();
            Back(content, _spinning, "FRIDGE SLOTS");
            var card = Apps.Card(content, highlight: true);
            var row = Centered(card, 10);
            _reels = new Image[3];
            _reelTxt = new TextMeshProUGUI[3];
            _frames = new Image[3];
            _glows = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var frame = UiKit.Img(row, "Frame", SymColors[0]);
                UiKit.Size(frame.gameObject, 108, 120);
                var inner = UiKit.Img(frame.transform, "Inner", new Color(0.03f, 0.03f, 0.04f));
                UiKit.Stretch(inner.rectTransform, 3, 3, 3, 3);
                var glow = UiKit.Img(inner.transform, "Glow", Color.clear);
                glow.sprite = UiKit.Circle();
                UiKit.Stretch(glow.rectTransform, 6f, 10f, 6f, 10f);
                var sym = UiKit.Img(inner.transform, "Sym", Color.white);
                UiKit.Stretch(sym.rectTransform, 16, 18, 16, 18);
                sym.preserveAspect = true;
                var txt = UiKit.Text(inner.transform, "", 13f, UiKit.Ink, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(txt.rectTransform, 14, 14, 14, 14);
                _reels[i] = sym;
                _reelTxt[i] = txt;
                _frames[i] = frame;
                _glows[i] = glow;
                // Each reel takes the symbol it showed before the rebuild, so a redraw mid-spin
                // does not jump.
                SetReel(i, _reel[i]);
            }
            if (_slotLast != "" && !_spinning)
            {
                var tc = _slotKind == 2 ? SymColors[6]
                    : _slotKind == 1 ? UiKit.Green
                    : _slotKind == 3 ? SymColors[5]
                    : _slotWon > 0 ? UiKit.TextMain : UiKit.Red;
                var ri = UiKit.Text(card, _slotLast, _slotKind == 2 ? 18 : 15, tc, TextAlignmentOptions.Center, FontStyles.Bold);
                ri.characterSpacing = 1f;
            }
            VeeCard(content);
            BetPicker(content, _spinning);
            BigButton(content, "PULL  ·  " + Money(_bet), _bet, Pull, _spinning, "SPINNING...");
            var payTab = Apps.Card(content);
            var head = UiKit.Text(payTab, "<color=" + UiKit.DimHex + ">PAYS (x BET)                     3 IN A ROW     ANY 2</color>", 11f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            head.characterSpacing = 1f;
            for (int k = 6; k >= 0; k--)
            {
                var r = Apps.Row(payTab, 8);
                UiKit.Size(UiKit.Img(r, "Tier", SymColors[k]).gameObject, 4, 26);
                Icon(r, _icons[k], _iconNames[k], SymColors[k], 26);
                UiKit.Size(UiKit.Text(r, "<color=" + UiKit.Hex(SymColors[k]) + ">" + _iconNames[k] + "</color>", 12f).gameObject, flex: 1);
                UiKit.Size(UiKit.Text(r, "<color=" + UiKit.Hex(SymColors[k]) + ">" + Three[k].ToString("0.#") + "x</color>", 13f, UiKit.TextMain, TextAlignmentOptions.Right, FontStyles.Bold).gameObject, 70);
                UiKit.Size(UiKit.Text(r, Two[k].ToString("0.#") + "x", 13f, UiKit.TextDim, TextAlignmentOptions.Right, FontStyles.Normal).gameObject, 50);
            }
        }

        /// <summary>
        /// During a pull, each reel flickers until its stop time and then lands on its result;
        /// PullDone fires when the last reel has landed. After a result the winning reels pulse for
        /// four seconds.
        /// </summary>
        private static void SlotsTick()
        {
            // While spinning the reels flicker and stop in turn; afterwards a win
            // pulses for a few seconds.
            if (_spinning)
            {
                float u = Time.unscaledTime - _slotStart;
                bool flick = Time.unscaledTime >= _nextFlick;
                if (flick) _nextFlick = Time.unscaledTime + 0.06f;
                for (int i = 0; i < 3; i++)
                {
                    // The reels stop at 0.9, 1.4 and 1.9 s. A matching pair of symbol 4 or higher
                    // on the first two holds the third 0.9 s longer.
                    float stop = 0.9f + i * 0.5f;
                    if (i == 2 && _final[0] == _final[1] && _final[0] >= 4) stop += 0.9f; // a high pair holds the third
                    if (u >= stop)
                    {
                        if (_reel[i] != _final[i]) { _reel[i] = _final[i]; SetReel(i, _final[i]); Sfx.Tap(); }
                    }
                    else if (flick)
                    {
                        // Each flicker advances the reel by 1 to 5 symbols modulo 7, so the symbol
                        // changes on every flicker.
                        _reel[i] = (_reel[i] + 1 + UnityEngine.Random.Range(0, 5)) % 7;
                        SetReel(i, _reel[i]);
                    }
                }
                // Settlement waits 2.25 s, or 3.15 s with the held third reel, so the last reel
                // has landed first.
                float total = 2.25f + (_final[0] == _final[1] && _final[0] >= 4 ? 0.9f : 0f);
                if (u >= total) PullDone();
                return;
            }
            if (_frames == null || (_slotKind == 0 && _slotKind != 3)) return;
            float t = Time.unscaledTime - _flashAt;
            // The pulse ends four seconds after the result.
            if (t > 4f) return;
            try
            {
                for (int k = 0; k < 3; k++)
                {
                    var tc = SymColors[_reel[k]];
                    // A big win pulses every reel; an ordinary win pulses them only when the pay
                    // is above the stake; a near miss pulses only the reels on symbols 5 and 6.
                    bool win = _slotKind == 2 || (_slotKind == 1 && SlotPay(_final) > 1) || (_slotKind == 3 && _reel[k] >= 5);
                    float pulse = win ? 0.5f + 0.5f * Mathf.Sin(t * (_slotKind == 2 ? 18f : 9f)) : 0f;
                    _frames[k].color = win ? Color.Lerp(tc, Color.white, pulse * 0.6f) : tc;
                    _glows[k].color = new Color(tc.r, tc.g, tc.b, win ? 0.25f + pulse * 0.45f : 0.18f + _reel[k] * 0.04f);
                }
            }
            catch { _frames = null; }
        }

        /// <summary>
        /// One colour per crate tier, from green for common to gold.
        /// </summary>
        private static readonly Color[] TierColors =
        {
            new(0.25f, 0.85f, 0.4f), new(0.3f, 0.55f, 1f), new(0.62f, 0.35f, 1f), new(1f, 0.3f, 0.68f), new(1f, 0.8f, 0.2f),
        };
        /// <summary>
        /// Percent chance of each tier; together they total 100.
        /// </summary>
        private static readonly float[] TierOdds = { 70f, 20f, 7f, 2.4f, 0.6f };
        /// <summary>
        /// Multiplier range per tier, stake included. Because items spread evenly across their
        /// range, a tier's average is its midpoint, so the expected return is (70×0.35 + 20×0.95 +
        /// 7×2.4 + 2.4×6 + 0.6×26.5)/100 = 0.906 of the crate price.
        /// </summary>
        private static readonly (float Lo, float Hi)[] TierMult = { (0.2f, 0.5f), (0.7f, 1.2f), (1.8f, 3f), (4.5f, 7.5f), (18f, 35f) };

        /// <summary>
        /// Builds the crate's item table once, from at most 15 produce items spread cheapest to
        /// dearest. Tier quotas are filled in price order, and each item's multiplier is spread
        /// across its tier's range.
        /// </summary>
        private static void LookCrate()
        {
            if (_crate != null) return;
            LookFoods();
            _crate = new List<CrateItem>();
            var src = (_produce != null && _produce.Count > 0) ? _produce : new List<Food>();
            if (src.Count == 0)
                for (int i = 0; i < 15; i++)
                    src.Add(new Food { Name = "ITEM " + (i + 1), Price = i });
            // At most 15 items, spread cheapest to dearest. Each tier gets its share
            // of them in order, and the multipliers spread across the tier's range.
            var items = src.Count > 15
                ? Enumerable.Range(0, 15).Select(k => src[Mathf.RoundToInt(k * (src.Count - 1) / 14f)]).Distinct().ToList()
                : src;
            // For example, K = 15 gives quotas 5, 4, 3, 2 and 1, so the cheapest five are common
            // and the dearest is gold.
            int K = items.Count;
            int[] quota = { Mathf.Max(1, Mathf.RoundToInt(K * 0.34f)), Mathf.Max(1, Mathf.RoundToInt(K*0.26f)),
                Mathf.Max(1, Mathf.RoundToInt(K*0.20f)), Mathf.Max(1, Mathf.RoundToInt(K*0.13f)), 1 };
            int fi = 0;
            for (int t = 0; t < 5; t++)
            {
                // Each earlier tier leaves at least one item for every later tier, and gold takes
                // all that remain. For example, K = 5 gives one item per tier.
                int n = t == 4 ? Mathf.Max(1, K - fi) : Mathf.Min(quota[t], Mathf.Max(0, K - fi - (4 - t)));
                for (int k = 0; k < n && fi < K; k++, fi++)
                {
                    // For example, five commons take positions 0, 0.25, 0.5, 0.75 and 1, giving
                    // multipliers 0.2, 0.275, 0.35, 0.425 and 0.5.
                    float pos = n == 1 ? 0.5f : (float)k / (n - 1);
                    _crate.Add(new CrateItem { Food = items[fi], Tier = t, Mult = Mathf.Lerp(TierMult[t].Lo, TierMult[t].Hi, pos) });
                }
            }
        }

        /// <summary>
        /// Rolls a tier by TierOdds, then picks an item uniformly within it. For example, r = 92
        /// passes 70 and 90 and lands rare.
        /// </summary>
        private static CrateItem RollCrate()
        {
            float r = UnityEngine.Random.Range(0f, 100f);
            float acc = 0; int tier = 0;
            // If r gets past every threshold, the last tier examined is kept.
            for (int i = 0; i < 5; i++) { acc += TierOdds[i]; if (r < acc) { tier = i; break; } tier = i; }
            var pool = _crate.Where(c => c.Tier == tier).ToList();
            // An empty tier falls back to the whole crate.
            if (pool.Count == 0) pool = _crate;
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        private static float _crateBet, _crateStart, _crateWon = -1;
        private static float _crateFrom, _crateTo;
        /// <summary>
        /// The 60 cells of the strip for the current or last opening; empty before the first one.
        /// </summary>
        private static List<CrateItem> _strip = new();

        private static bool _crateSpin;
        /// <summary>
        /// Width of one strip cell in px; items are drawn 4 px narrower with 2 px margins.
        /// </summary>
        private const float CrateCell = 86f;
        private const float CrateTime = 5.6f;
        private const int StripLen = 60;
        /// <summary>
        /// The cell that holds the actual win; the strip scrolls from cell 2.5 to here.
        /// </summary>
        private const int WinIndex = 52;

        /// <summary>
        /// Charges the bet, rolls the winning item and builds a 60-cell strip with that item at
        /// WinIndex. The tick scrolls the strip to it over 5.6 s.
        /// </summary>
        private static void OpenCrate()
        {
            if (_crateSpin) return;
            // The crate table is built before charging, so RollCrate has items to pick from.
            LookCrate();
            if (!Take(_bet)) { Vee(VeeBroke); return; }
            _crateBet = _bet;
            _crateSpin = true;
            _crateWon = -1;
            _crateStart = Time.unscaledTime;
            _lastTickCell = -1;
            _crateWin = RollCrate();
            _strip = new List<CrateItem>();
            for (int i = 0; i < StripLen; i++)
            {
                // The cells beside the win cell sometimes show a rare item. Decoys
                // only: the win cell is exactly _crateWin, which is what pays.
                var d = i == WinIndex ? _crateWin : RollCrate();
                // About 18% of the time, each neighbour of the win cell is swapped for a tier 3 or
                // higher item; only the win cell decides the payout.
                if ((i == WinIndex + 1 || i == WinIndex - 1) && UnityEngine.Random.value < 0.18f)
                {
                    var better = _crate.Where(c => c.Tier >= 3).ToList();
                    if (better.Count > 0) d = better[UnityEngine.Random.Range(0, better.Count)];
                }
                _strip.Add(d);
            }
            // Land somewhere inside the win cell.
            _crateFrom = 2.5f;
            // The stop point varies by up to 0.38 of a cell, so the marker lands within the win
            // cell rather than exactly at its centre.
            _crateTo = WinIndex + UnityEngine.Random.Range(-0.38f, 0.38f);
            Vee(new[] { "Pop it open, let's see.", "Smells like money. Or onions.", "Come on, gold..." });
            Version++;
        }

        /// <summary>
        /// Pays the winning item's multiplier of the stake, rounded to cents. For example, a $25
        /// crate at 0.275x pays $6.88.
        /// </summary>
        private static void CrateDone()
        {
            _crateSpin = false;
            _crateWon = Mathf.Round(_crateBet * _crateWin.Mult * 100f) / 100f;
            Pay(_crateWon);
            if (_crateWin.Tier >= 3) { Vee(VeeBig); Sfx.Home(); }
            else if (_crateWon > _crateBet) { Vee(VeeWin); Sfx.Home(); }
            else Vee(VeeLose);
            Plugin.L.LogInfo($"[lux] crate {_crateWin.Food.Name} ({TierNames[_crateWin.Tier]}): bet {_crateBet} paid {_crateWon}");
            Version++;
        }

        private static readonly string[] TierNames = { "COMMON", "UNCOMMON", "RARE", "EPIC", "GOLD" };
        /// <summary>
        /// Strip x offset that puts the centre of cell index under the middle marker. For example,
        /// a 380 px box at index 52 gives 190 - (4472 + 43) = -4325.
        /// </summary>
        private static float StripX(float index, float boxW) { return boxW * 0.5f - (index * CrateCell + 43); }

        private static RectTransform _crateStrip, _crateBox;
        private static int _lastTickCell = -1;
        private static CrateItem _crateWin;
        private static List<CrateItem> _crate;

        /// <summary>
        /// Builds the masked window with the item strip and centre marker, the last result, the bet
        /// controls and the contents table by tier with odds and multipliers.
        /// </summary>
        private static void BuildCrate(RectTransform content)
        {
            LookCrate();
            Back(content, _crateSpin, "PRODUCE CRATE");
            var window = UiKit.Img(content, "Window", new Color(0.02f, 0.02f, 0.03f));
            UiKit.Size(window.gameObject, height: 112);
            window.gameObject.AddComponent<RectMask2D>();
            _crateBox = window.rectTransform;
            var strip = UiKit.Rect("Strip", window.transform);
            strip.anchorMin = strip.anchorMax = new Vector2(0f, 0.5f);
            strip.pivot = new Vector2(0f, 0.5f);
            strip.sizeDelta = new Vector2(StripLen * CrateCell, 104);
            // Before the first opening, the strip cycles through the crate items so the window is
            // not empty.
            var items = _strip.Count > 0 ? _strip : Enumerable.Range(0, StripLen).Select(i => _crate[i % _crate.Count]).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var dim = TierColors[it.Tier];
                var slot = UiKit.Img(strip, "Item", new Color(dim.r * 0.18f, dim.g * 0.18f, dim.b * 0.18f, 1f));
                var sr = slot.rectTransform;
                sr.anchorMin = sr.anchorMax = new Vector2(0f, 0.5f);
                sr.pivot = new Vector2(0f, 0.5f);
                sr.sizeDelta = new Vector2(CrateCell - 4, 100);
                sr.anchoredPosition = new Vector2(i * CrateCell + 2, 0);
                var edge = UiKit.Img(slot.transform, "Tier", dim);
                var er = edge.rectTransform;
                er.anchorMin = new Vector2(0, 0); er.anchorMax = new Vector2(1, 0); er.pivot = new Vector2(0.5f, 0);
                er.sizeDelta = new Vector2(0, 5);
                var glow = UiKit.Img(slot.transform, "Glow", new Color(dim.r, dim.g, dim.b, 0.12f + it.Tier * 0.06f));
                glow.sprite = UiKit.Circle();
                UiKit.Stretch(glow.rectTransform, 8f, 6f, 8f, 18f);
                // Ingredient art; without an icon the cell shows its tier colour.
                var ico = UiKit.Img(slot.transform, "Icon", it.Food.Icon != null ? Color.white : dim);
                if (it.Food.Icon != null) { ico.sprite = it.Food.Icon; ico.preserveAspect = true; }
                UiKit.Stretch(ico.rectTransform, 14f, 10f, 14f, 22f);
            }
            var mark = UiKit.Img(window.transform, "Marker", Lux);
            var mr = mark.rectTransform;
            mr.anchorMin = new Vector2(0.5f, 0f);
            mr.anchorMax = new Vector2(0.5f, 1f);
            mr.pivot = new Vector2(0.5f, 0.5f);
            mr.sizeDelta = new Vector2(3, 0);
            // The marker is kept out of the layout so it can sit over the strip in the middle of
            // the window.
            mark.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            _crateStrip = strip;
            // A running opening starts at _crateFrom, a finished one at its landing point, a fresh
            // strip at 2.5. The 380 px width is a placeholder until CrateTick reads the real
            // width.
            strip.anchoredPosition = new Vector2(StripX(_crateSpin ? _crateFrom : _strip.Count > 0 ? _crateTo : 2.5f, 380), 0);
            // An immediate tick replaces the placeholder position with the current one.
            CrateTick();

            // The result card shows only after a finished opening.
            if (_crateWin != null && !_crateSpin && _crateWon >= 0f)
            {
                var tc = TierColors[_crateWin.Tier];
                var row = Apps.Row(Apps.Card(content, highlight: true), 12);
                var frame = UiKit.Img(row, "Frame", tc);
                UiKit.Size(frame.gameObject, 76, 76);
                var inner = UiKit.Img(frame.transform, "In", new Color(tc.r * 0.2f, tc.g * 0.2f, tc.b * 0.2f, 1f));
                UiKit.Stretch(inner.rectTransform, 3, 3, 3, 3);
                var ico = UiKit.Img(inner.transform, "Icon", _crateWin.Food.Icon != null ? Color.white : tc);
                if (_crateWin.Food.Icon != null) { ico.sprite = _crateWin.Food.Icon; ico.preserveAspect = true; }
                UiKit.Stretch(ico.rectTransform, 8, 8, 8, 8);
                var info = UiKit.Text(row, "<color=" + UiKit.Hex(tc) + "><b>" + TierNames[_crateWin.Tier] + "</b></color>\n<b>" + _crateWin.Food.Name + "</b>\n"
                    + (_crateWon > _crateBet ? "<color=" + UiKit.GreenHex + ">+" + Money(_crateWon - _crateBet) + "</color>  <size=80%><color=" + UiKit.DimHex + ">(worth " + Money(_crateWon) + ")</color></size>" : "<color=" + UiKit.DimHex + ">Worth " + Money(_crateWon) + "</color>"),
                    15f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Normal);
                UiKit.Size(info.gameObject, flex: 1);
            }
            VeeCard(content);
            BetPicker(content, _crateSpin);
            BigButton(content, "OPEN CRATE  ·  " + Money(_bet), _bet, OpenCrate, _crateSpin, "OPENING...");
            var tab = Apps.Card(content);
            var thead = UiKit.Text(tab, "<color=" + UiKit.DimHex + ">WHAT'S INSIDE  ·  VALUE x CRATE PRICE</color>", 11f, UiKit.TextMain, TextAlignmentOptions.Left, FontStyles.Bold);
            thead.characterSpacing = 1f;
            // The table lists tiers from gold down and skips any tier with no items.
            for (int t = 4; t >= 0; t--)
            {
                var inTier = _crate.Where(x => x.Tier == t).ToList();
                if (inTier.Count == 0) continue;
                UiKit.Text(tab, "<color=" + UiKit.Hex(TierColors[t]) + "><b>" + TierNames[t] + "</b></color>  <color=" + UiKit.DimHex + ">" + TierOdds[t].ToString("0.#") + "%</color>", 12f);
                var row = Apps.Row(tab, 6);
                foreach (var it in inTier)
                {
                    var frame = UiKit.Img(row, "I", new Color(TierColors[t].r * 0.2f, TierColors[t].g * 0.2f, TierColors[t].b * 0.2f, 1f));
                    UiKit.Size(frame.gameObject, 64, 64);
                    var ico = UiKit.Img(frame.transform, "Icon", it.Food.Icon != null ? Color.white : TierColors[t]);
                    if (it.Food.Icon != null) { ico.sprite = it.Food.Icon; ico.preserveAspect = true; }
                    UiKit.Stretch(ico.rectTransform, 10, 4, 10, 18);
                    UiKit.Stretch(UiKit.Text(frame.transform, it.Mult.ToString("0.##") + "x", 10f, TierColors[t], TextAlignmentOptions.Bottom, FontStyles.Bold).rectTransform, 0, 0, 0, 2);
                }
            }
        }

        /// <summary>
        /// Scrolls the strip with an ease-out of power 3.2, ticking a sound each time a new cell
        /// passes the marker, and settles at the end. When idle it keeps the strip on the last
        /// landing point after rebuilds.
        /// </summary>
        private static void CrateTick()
        {
            if (_crateSpin)
            {
                float u = Mathf.Clamp01((Time.unscaledTime - _crateStart) / CrateTime);
                float e = 1f - Mathf.Pow(1f - u, 3.2f);
                float pos = Mathf.Lerp(_crateFrom, _crateTo, e);
                // Adding 0.5 before flooring counts a cell as passed when its centre reaches the
                // marker.
                int cell = Mathf.FloorToInt(pos + 0.5f);
                if (cell != _lastTickCell) { _lastTickCell = cell; Sfx.Tap(); }
                if (_crateStrip != null && _crateBox != null)
                {
                    try
                    {
                        float w = _crateBox.rect.width > 10 ? _crateBox.rect.width : 380;
                        _crateStrip.anchoredPosition = new Vector2(StripX(pos, w), 0);
                    }
                    catch { _crateStrip = null; }
                }
                // Settlement follows the clock and not the widgets, so a hidden panel still pays
                // out on time.
                if (u >= 1f) CrateDone();
            }
            else if (_crateStrip != null && _crateBox != null && _strip.Count > 0)
            {
                // After the panel is rebuilt the strip must still sit under the marker.
                try
                {
                    // Uses the real width once layout has run, since Build placed the strip with
                    // an assumed 380 px.
                    if (_crateBox.rect.width > 10) _crateStrip.anchoredPosition = new Vector2(StripX(_crateTo, _crateBox.rect.width), 0);
                }
                catch { _crateStrip = null; }
            }
        }
    }
}
