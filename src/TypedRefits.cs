/*
 * Adds typed refit commands to the in-game terminal by patching its sentence parser and routing
 * purchases to the Ship Systems mod through reflection. Plugin.Awake binds every needed Ship
 * Systems type and method in Bridge, and it applies the Harmony patches only if that binding
 * succeeds. TerminalPatches pulls the player's typed text and passes it to Commands.Handle, which
 * builds answers as TerminalNodes from Nodes.Make. Commands keeps a single pending refit between
 * the "refit <name>" question and the confirm or deny reply. If the host has to approve a
 * purchase, its reply comes back through Bridge.VerdictReceived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TypedRefits
{
    // Type the refit commands at the company terminal instead of clicking.
    //
    //     refits              the list, with price and level for each
    //     refit <name>        ask to buy one ("refit turret", "refit 3")
    //     confirm / deny      answer the question
    //
    // Everything about the refits themselves comes from Ship Systems through
    // reflection; this mod only sends the purchase request and shows the answer.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ShipSystemsGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "maskperson.typedrefits";
        public const string Name = "TypedRefits";
        public const string Version = "1.0.1";
        /// <summary>
        /// Used both for the hard dependency attribute and for looking up the loaded plugin in
        /// Bridge.Bind, so the two must stay identical.
        /// </summary>
        public const string ShipSystemsGuid = "com.y4ngz.company.shipsystems";

        internal static ManualLogSource Log;

        private void Awake()
        {
            // Log has to be set before Bind runs, because Bind reports every failure through
            // Plugin.Log.
            Log = Logger;
            // Binding comes before patching, so the terminal is never patched when Ship Systems
            // can't be reached.
            if (!Bridge.Bind())
            {
                Log.LogError("Could not find Ship Systems' refit code (was Ship Systems updated?). Typed refit commands are off.");
                return;
            }
            new Harmony(Guid).PatchAll(typeof(TerminalPatches));
            Log.LogInfo("TypedRefits " + Version + " loaded. Type 'refits' at the terminal.");
        }
    }

    // One refit as this mod sees it. `Key` is the name of the refit's id.
    internal sealed class RefitInfo
    {
        /// <summary>
        /// Passed back unchanged as the id argument to each reflected Ship Systems call, so it must
        /// keep its runtime enum type.
        /// </summary>
        public object Id;            // the ShipUpgradeId enum value, boxed
        public string Key;
        public string Title;
        public string Description;
        public int Level;
        public int MaxLevel;
        public bool CanBuyNext;
        public int Price;
        /// <summary>
        /// Holds the raw GetUpgradeAvailability result, which Commands compares against its
        /// result-code constants; 0 means purchasable.
        /// </summary>
        public int Availability;
    }

    // Everything this mod needs from Ship Systems, bound once. If an update moves
    // any of it, Bind() fails and this mod disables itself rather than half-working.
    internal static class Bridge
    {
        /// <summary>
        /// Namespace prefix prepended to every type name looked up in the Ship Systems assembly.
        /// </summary>
        private const string Layout = "Y4NGZCompany.ShipSystems.Layout.";

        private static Type _idType, _resultType, _defType, _ctrlType, _catalogType, _presenceType;
        private static MethodInfo _ensureInstance, _getInstance, _refresh, _getLevel, _getAvailability,
            _tryGetPrice, _tryPurchase, _formatResult, _catalogAll, _isModPresent,
            _defId, _defTitle, _defDescription, _defMaxLevel, _addResultEvent;

        // Fired when the host's verdict for a purchase arrives.
        internal static event Action<string> VerdictReceived;

        internal static bool Bind()
        {
            try
            {
                // The assembly comes from the running plugin instance, so a registered plugin with
                // no instance counts as not loaded.
                System.Reflection.Assembly ss =
                    Chainloader.PluginInfos.TryGetValue(Plugin.ShipSystemsGuid, out var info) && info?.Instance != null
                        ? info.Instance.GetType().Assembly
                        : null;
                if (ss == null)
                {
                    Plugin.Log.LogError("Ship Systems is not loaded.");
                    return false;
                }

                _idType = ss.GetType(Layout + "ShipUpgradeId");
                _resultType = ss.GetType(Layout + "ShipUpgradePurchaseResult");
                _defType = ss.GetType(Layout + "ShipUpgradeDefinition");
                _ctrlType = ss.GetType(Layout + "ShipCommandController");
                _catalogType = ss.GetType(Layout + "ShipUpgradeCatalog");
                _presenceType = ss.GetType(Layout + "RefitModPresence");
                if (_idType == null || _resultType == null || _defType == null ||
                    _ctrlType == null || _catalogType == null || _presenceType == null)
                {
                    Plugin.Log.LogError("A Ship Systems type is missing.");
                    return false;
                }

                // Each method is looked up with its exact parameter types, so an overload change
                // in Ship Systems leaves the field null.
                _ensureInstance = AccessTools.Method(_ctrlType, "EnsureInstance");
                _getInstance = AccessTools.PropertyGetter(_ctrlType, "Instance");
                _refresh = AccessTools.Method(_ctrlType, "RefreshUpgradeStateForTerminal");
                _getLevel = AccessTools.Method(_ctrlType, "GetUpgradeLevel", new[] { _idType });
                _getAvailability = AccessTools.Method(_ctrlType, "GetUpgradeAvailability", new[] { _idType });
                // The third parameter is a by-ref int that returns the price; reflection writes it
                // back into the argument array.
                _tryGetPrice = AccessTools.Method(_ctrlType, "TryGetRefitPrice", new[] { _idType, typeof(int), typeof(int).MakeByRefType() });
                _tryPurchase = AccessTools.Method(_ctrlType, "TryPurchaseUpgradeFromTerminal",
                    new[] { _idType, typeof(int), typeof(Terminal), typeof(int).MakeByRefType() });
                _formatResult = AccessTools.Method(_ctrlType, "FormatPurchaseResult", new[] { _resultType, _idType, typeof(int), typeof(int) });
                _addResultEvent = AccessTools.Method(_ctrlType, "add_RefitPurchaseResultReceived");
                _catalogAll = AccessTools.PropertyGetter(_catalogType, "All");
                _isModPresent = AccessTools.Method(_presenceType, "IsRequiredModPresent", new[] { _idType });
                _defId = AccessTools.PropertyGetter(_defType, "Id");
                _defTitle = AccessTools.PropertyGetter(_defType, "Title");
                _defDescription = AccessTools.PropertyGetter(_defType, "ShortDescription");
                _defMaxLevel = AccessTools.PropertyGetter(_defType, "MaxLevel");

                // Only these entries are required. _refresh, _defDescription and _addResultEvent
                // may be null, and every later use of them checks for that.
                foreach (var m in new Dictionary<string, MethodInfo>
                {
                    { "EnsureInstance", _ensureInstance }, { "Instance", _getInstance },
                    { "GetUpgradeLevel", _getLevel }, { "GetUpgradeAvailability", _getAvailability },
                    { "TryGetRefitPrice", _tryGetPrice }, { "TryPurchaseUpgradeFromTerminal", _tryPurchase },
                    { "FormatPurchaseResult", _formatResult }, { "Catalog.All", _catalogAll },
                    { "IsRequiredModPresent", _isModPresent }, { "Definition.Id", _defId },
                    { "Definition.Title", _defTitle }, { "Definition.MaxLevel", _defMaxLevel },
                })
                {
                    if (m.Value == null)
                    {
                        Plugin.Log.LogError("Ship Systems method missing: " + m.Key);
                        return false;
                    }
                }

                // A missing or failed event subscription only costs host replies; typed commands
                // still work, so this does not fail the bind.
                if (_addResultEvent != null)
                {
                    try
                    {
                        // OnResult is closed over the runtime ShipUpgradeId type, so the delegate
                        // type Action<ShipUpgradeId,int,string> matches the event's handler
                        // signature exactly.
                        var handler = typeof(Bridge).GetMethod(nameof(OnResult), BindingFlags.NonPublic | BindingFlags.Static)
                            .MakeGenericMethod(_idType);
                        var deleg = typeof(Action<,,>).MakeGenericType(_idType, typeof(int), typeof(string));
                        _addResultEvent.Invoke(null, new object[] { Delegate.CreateDelegate(deleg, handler) });
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not listen for host purchase replies: " + e.Message);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Binding to Ship Systems failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Only the text reaches listeners; id and level are dropped. Exceptions are caught so a
        /// failing listener can't throw back into Ship Systems' event raise.
        /// </summary>
        private static void OnResult<TId>(TId id, int level, string text)
        {
            try
            {
                VerdictReceived?.Invoke(text);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Showing host reply failed: " + e.Message); }
        }

        // -------------------------------------------------------- reflection API

        private static object Controller()
        {
            try
            {
                // Makes sure the controller exists before its static Instance is read.
                _ensureInstance.Invoke(null, null);
                var c = _getInstance.Invoke(null, null);
                // A Unity object that has been destroyed but is still referenced compares equal to
                // null under Unity's == overload, so it is reported as null here rather than
                // returned.
                return c as UnityEngine.Object != null && (UnityEngine.Object)c == null ? null : c;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ship Systems controller unavailable: " + Inner(e).Message);
                return null;
            }
        }

        // The catalogue, filtered to what this client actually has the mod for.
        // A refit is listed when its next level can be bought or it is already owned.
        internal static List<RefitInfo> ReadRefits()
        {
            // A null return tells callers the controller is unavailable; an empty list means the
            // catalogue simply offered nothing.
            var ctrl = Controller();
            if (ctrl == null) return null;
            // Refreshing is best effort; failures are ignored and the possibly stale state is read
            // anyway.
            try { _refresh?.Invoke(ctrl, null); } catch { }

            var refits = new List<RefitInfo>();
            var catalog = _catalogAll.Invoke(null, null) as IEnumerable;
            if (catalog == null) return refits;

            foreach (var def in catalog)
            {
                if (def == null) continue;
                object id = _defId.Invoke(def, null);
                // Refits whose required mod is absent on this client are never listed, so
                // numbering covers only the listed ones.
                if (!(bool)_isModPresent.Invoke(null, new[] { id })) continue;

                int level = SafeInt(() => _getLevel.Invoke(ctrl, new[] { id }));
                // MaxLevel is clamped to at least 1, so a missing or zero value still lets one
                // level be bought.
                int max = Math.Max(1, SafeInt(() => _defMaxLevel.Invoke(def, null)));
                bool canBuy = false;
                int price = 0;
                if (level < max)
                {
                    // Asks for the price of the next level: with level 1 of 3, this queries level
                    // 2, and after Invoke args[2] holds the price.
                    var args = new object[] { id, level + 1, 0 };
                    try { canBuy = (bool)_tryGetPrice.Invoke(ctrl, args); price = (int)args[2]; }
                    catch { canBuy = false; }
                }
                // Drops refits that are neither owned nor buyable. A refit that is owned but not
                // buyable stays, and the list shows it as OWNED.
                if (!canBuy && level <= 0) continue;

                refits.Add(new RefitInfo
                {
                    Id = id, Key = id.ToString(),
                    Title = _defTitle.Invoke(def, null) as string ?? id.ToString(),
                    Description = _defDescription != null ? _defDescription.Invoke(def, null) as string ?? "" : "",
                    Level = level, MaxLevel = max, CanBuyNext = canBuy, Price = price,
                    Availability = SafeInt(() => _getAvailability.Invoke(ctrl, new[] { id })),
                });
            }
            return refits;
        }

        // message is the string to print, not a log line.
        internal static int Purchase(Terminal terminal, RefitInfo refit, out string message)
        {
            // The default message covers the controller-missing path. Exceptions from the purchase
            // invoke are not caught here; they reach ParsePrefix, which shows an error node.
            message = "Company purchasing relay is unavailable.";
            var ctrl = Controller();
            // 7 is returned with the relay message; Buy treats it like any result other than
            // success or request-sent and just prints the message.
            if (ctrl == null) return 7;

            var args = new object[] { refit.Id, refit.Level + 1, terminal, 0 };
            int result = Convert.ToInt32(_tryPurchase.Invoke(ctrl, args));
            // The cost comes back through the by-ref fourth argument.
            int cost = (int)args[3];
            // The credits passed in are read after the purchase call, so they show the balance at
            // that moment.
            message = Format(result, refit.Id, cost, terminal != null ? terminal.groupCredits : 0);
            return result;
        }

        internal static string Format(int result, object id, int cost, int credits)
        {
            try
            {
                // The int result is turned back into the ShipUpgradePurchaseResult enum so it
                // matches the reflected signature.
                var s = _formatResult.Invoke(null, new[] { Enum.ToObject(_resultType, result), id, cost, credits }) as string;
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { }
            // If formatting fails or returns blank, the enum value's name is shown instead; an
            // undefined number prints as its digits.
            return Enum.ToObject(_resultType, result).ToString();
        }

        /// <summary>
        /// Any failure, including a null or non-numeric value, reads as 0. For levels that means
        /// "not owned", and for availability it matches ResultSuccess.
        /// </summary>
        private static int SafeInt(Func<object> read)
        {
            try { return Convert.ToInt32(read()); }
            catch { return 0; }
        }

        private static Exception Inner(Exception e)
        {
            // Reflection wraps the callee's exception in TargetInvocationException, so the inner
            // one carries the useful message.
            return e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
        }
    }

    // The user-facing language.
    internal static class Commands
    {
        // Numeric results mirror ShipUpgradePurchaseResult.
        private const int ResultSuccess = 0;
        private const int ResultRequestSent = 1;
        private const int ResultNotEnoughCredits = 2;
        /// <summary>
        /// Used both to add the orbit hint to the list and to refuse selection before asking for
        /// confirmation.
        /// </summary>
        private const int ResultNotInOrbit = 4;

        /// <summary>
        /// The refit awaiting confirm or deny. Only one question exists at a time, and any next
        /// input consumes it.
        /// </summary>
        private static RefitInfo _pending;
        private static float _pendingSince;
        /// <summary>
        /// Set when a purchase is forwarded to the host, and cleared by the first verdict that
        /// arrives.
        /// </summary>
        private static bool _awaitingHost;

        static Commands()
        {
            // Subscribes once, when Commands is first used. That always happens in Handle before
            // any purchase, so verdicts for purchases made here are heard.
            Bridge.VerdictReceived += OnHostVerdict;
        }

        internal static void ClearPending()
        {
            _pending = null;
        }

        /// <summary>
        /// A null return hands the sentence back to the game's own parser.
        /// </summary>
        internal static TerminalNode Handle(Terminal terminal, string raw)
        {
            string sentence = Normalize(raw);
            if (sentence.Length == 0) return null;

            if (_pending != null)
            {
                var refit = _pending;
                // The pending question is cleared before checking the answer, so any other input,
                // or a reply after 120 seconds, silently drops it and is then parsed as a normal
                // sentence.
                _pending = null;
                bool fresh = Time.realtimeSinceStartup - _pendingSince < 120f;
                if (fresh && IsOneOf(sentence, "confirm", "c", "yes", "y"))
                    return Buy(terminal, refit);
                if (fresh && IsOneOf(sentence, "deny", "d", "no", "n", "cancel"))
                    return Nodes.Make("Cancelled. Nothing was bought.\n\nType REFITS to see the list again.");
            }

            // Bare "refit" lists too; it needs no argument to be useful.
            if (IsOneOf(sentence, "refits", "refit", "refits list", "refit list"))
                return ListNode(terminal);

            if (sentence.StartsWith("refit ") || sentence.StartsWith("refits "))
            {
                // Everything after the first space is the argument, for example "refit auto
                // turret" gives "auto turret".
                string arg = sentence.Substring(sentence.IndexOf(' ') + 1).Trim();
                return SelectNode(terminal, arg);
            }

            return null;
        }

        private static TerminalNode ListNode(Terminal terminal)
        {
            var refits = Bridge.ReadRefits();
            if (refits == null) return Nodes.Make("Ship Systems isn't ready yet. Try again in a moment.");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("SHIP REFITS");
            // Reads terminal directly; Handle's callers always pass the patched instance.
            sb.AppendLine("Credits: $" + terminal.groupCredits);
            sb.AppendLine();
            if (refits.Count == 0)
            {
                sb.AppendLine("No refits are offered. Check [Ship Upgrades]");
                sb.AppendLine("in the Ship Systems config.");
            }
            for (int i = 0; i < refits.Count; i++)
            {
                var r = refits[i];
                // Shows the next level's numeral, capped at max. With level 1 of 3 it appends "
                // II"; a fully owned 3-level refit shows " III".
                string name = r.Title + (r.MaxLevel > 1 ? " " + Roman(Math.Min(r.Level + 1, r.MaxLevel)) : "");
                // A refit is OWNED whenever its next level can't be bought, which includes an
                // owned refit whose price lookup failed below max.
                string state = r.CanBuyNext
                    ? ("$" + r.Price + (r.Level > 0 ? " (have " + r.Level + "/" + r.MaxLevel + ")" : ""))
                    : "OWNED";
                // Builds the number and name, pads to 30 characters with dots, then adds the
                // state, so the price column lines up.
                sb.AppendLine(PadDots((i + 1).ToString().PadLeft(2) + ". " + name, 30) + " " + state);
            }
            sb.AppendLine();
            sb.AppendLine("Buy: REFIT <name or number>");
            sb.AppendLine("  e.g. refit turret   or   refit 3");
            // The hint appears only if a buyable refit is blocked by being out of orbit.
            if (refits.Exists(r => r.CanBuyNext && r.Availability == ResultNotInOrbit))
                sb.AppendLine("Refits can only be bought in orbit.");
            return Nodes.Make(sb.ToString());
        }

        private static TerminalNode SelectNode(Terminal terminal, string arg)
        {
            var refits = Bridge.ReadRefits();
            if (refits == null) return Nodes.Make("Ship Systems isn't ready yet. Try again in a moment.");

            // Numbers index a fresh ReadRefits list, so they match the last printed list only if
            // the refit state has not changed since.
            var hits = Find(refits, arg);
            if (hits.Count == 0)
                return Nodes.Make("No refit called \"" + arg + "\".\n\nType REFITS to see the list.");
            if (hits.Count > 1)
            {
                var ambiguous = new System.Text.StringBuilder("\"" + arg + "\" matches more than one refit:\n\n");
                foreach (var r in hits) ambiguous.AppendLine("  " + r.Title);
                ambiguous.AppendLine("\nType a bit more of the name, or use its number.");
                return Nodes.Make(ambiguous.ToString());
            }

            var refit = hits[0];
            if (!refit.CanBuyNext)
                return Nodes.Make(refit.Title + " is already installed" + (refit.MaxLevel > 1 ? " at max level" : "") + ".");
            // The result code is the same in both branches; Format turns it into Ship Systems' own
            // wording.
            if (refit.Availability == ResultNotInOrbit)
                return Nodes.Make(Bridge.Format(ResultNotInOrbit, refit.Id, refit.Price, terminal.groupCredits));
            if (refit.Availability != ResultSuccess)
                return Nodes.Make(Bridge.Format(refit.Availability, refit.Id, refit.Price, terminal.groupCredits));
            // The credit check here only decides whether to ask; Ship Systems makes the final
            // check at purchase time.
            if (terminal.groupCredits < refit.Price)
                return Nodes.Make(Bridge.Format(ResultNotEnoughCredits, refit.Id, refit.Price, terminal.groupCredits)
                                  + "\nYou have $" + terminal.groupCredits + ".");

            // Stores the refit exactly as read now. Buy later asks for Level+1 from this snapshot,
            // not from fresh state.
            _pending = refit;
            _pendingSince = Time.realtimeSinceStartup;
            var sb = new System.Text.StringBuilder();
            string label = refit.MaxLevel > 1 ? " " + Roman(refit.Level + 1) : "";
            sb.AppendLine("Buy " + refit.Title.ToUpperInvariant() + label + " for $" + refit.Price + "?");
            if (!string.IsNullOrEmpty(refit.Description)) sb.AppendLine(refit.Description);
            sb.AppendLine();
            // Shows the projected balance, for example $500 with a $200 price shows "$500 ->
            // $300".
            sb.AppendLine("Credits: $" + terminal.groupCredits + " -> $" + (terminal.groupCredits - refit.Price));
            sb.AppendLine();
            sb.AppendLine("Type CONFIRM to buy or DENY to cancel.");
            return Nodes.Make(sb.ToString());
        }

        private static TerminalNode Buy(Terminal terminal, RefitInfo refit)
        {
            int result = Bridge.Purchase(terminal, refit, out string message);

            if (result == ResultSuccess)
            {
                var n = Nodes.Make(message + "\n\nType REFITS to see the list.");
                // Replaces Make's -1 with clip 0, the same synced clip OnHostVerdict plays when a
                // host-approved install arrives.
                n.playSyncedClip = 0;
                return n;
            }
            if (result == ResultRequestSent)
            {
                // Marks that the next VerdictReceived belongs to this purchase; its text replaces
                // the waiting message.
                _awaitingHost = true;
                return Nodes.Make(message + "\nWaiting for the host to confirm...");
            }
            return Nodes.Make(message);
        }

        // The host's verdict arrived: show it on the terminal.
        private static void OnHostVerdict(string text)
        {
            if (!_awaitingHost) return;
            _awaitingHost = false;

            // The verdict comes in outside any terminal call, so the terminal is looked up in the
            // scene. Nothing is shown if the player has left it, though the flag is still
            // consumed.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null || !terminal.terminalInUse) return;

            // The sound plays only when the reply text contains "installed for", ignoring case,
            // and the terminal has at least one synced clip.
            if (text != null && text.IndexOf("installed for", StringComparison.OrdinalIgnoreCase) >= 0 &&
                terminal.terminalAudio != null && terminal.syncedAudios != null && terminal.syncedAudios.Length > 0)
            {
                terminal.terminalAudio.PlayOneShot(terminal.syncedAudios[0]);
            }
            terminal.LoadNewNode(Nodes.Make((text ?? "No reply from host.") + "\n\nType REFITS to see the list."));
        }

        // Match order: number, then exact name, then prefix or the start of a word,
        // then substring (three letters or more).
        private static List<RefitInfo> Find(List<RefitInfo> refits, string arg)
        {
            var hits = new List<RefitInfo>();
            // A number is a 1-based position in the listed order, so "3" picks refits[2]. A number
            // out of range matches nothing and skips the name tiers.
            if (int.TryParse(arg, out int n))
            {
                if (n >= 1 && n <= refits.Count) hits.Add(refits[n - 1]);
                return hits;
            }
            // Squashing drops all but letters and digits, so "Auto-Turret" and "auto turret" both
            // become "autoturret".
            string needle = Squash(arg);
            if (needle.Length == 0) return hits;

            foreach (var r in refits) if (Squash(r.Title) == needle || Squash(r.Key) == needle) hits.Add(r);
            // Each tier returns as soon as it matches anything, so an exact match is never
            // reported as ambiguous because of prefix matches.
            if (hits.Count > 0) return hits;
            foreach (var r in refits)
                if (Squash(r.Title).StartsWith(needle) || Squash(r.Key).StartsWith(needle) || WordStarts(r.Title, arg)) hits.Add(r);
            if (hits.Count > 0) return hits;
            // Substrings shorter than three characters are too loose to match on.
            if (needle.Length >= 3)
                foreach (var r in refits) if (Squash(r.Title).Contains(needle) || Squash(r.Key).Contains(needle)) hits.Add(r);
            return hits;
        }

        /// <summary>
        /// Matches the start of any space- or hyphen-separated word of the title, needing at least
        /// three squashed characters.
        /// </summary>
        private static bool WordStarts(string title, string arg)
        {
            if (Squash(arg).Length < 3) return false;
            foreach (var word in title.Split(' ', '-'))
                if (Squash(word).StartsWith(Squash(arg))) return true;
            return false;
        }

        /// <summary>
        /// Lowercases, trims and collapses runs of whitespace to single spaces, so "  Refit
        /// Turret " becomes "refit turret".
        /// </summary>
        private static string Normalize(string raw)
        {
            if (raw == null) return "";
            var sb = new System.Text.StringBuilder();
            bool space = false;
            string s = raw.Trim().ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                // A space is written only between words; leading whitespace was already trimmed,
                // and the sb.Length check also keeps a leading space out.
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Squash(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static bool IsOneOf(string s, params string[] options)
        {
            foreach (var o in options) if (s == o) return true;
            return false;
        }

        private static string PadDots(string s, int width)
        {
            if (s.Length >= width) return s;
            // Pads to exactly width: a 13-character entry gets a space and 16 dots, for 30
            // characters in all. Longer entries are left unpadded.
            return s + " " + new string('.', Math.Max(0, width - s.Length - 1));
        }

        /// <summary>
        /// Numerals cover levels 1 to 5; higher or non-positive levels fall back to digits.
        /// </summary>
        private static string Roman(int n)
        {
            switch (n)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                default: return n.ToString();
            }
        }
    }

    internal static class Nodes
    {
        internal static TerminalNode Make(string text)
        {
            // A new node is created for every answer and is never reused between replies.
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = "TypedRefitsNode";
            // Trailing whitespace is trimmed and a fixed two-newline ending is added, so every
            // answer ends the same way.
            node.displayText = text.TrimEnd() + "\n\n";
            // Clear the terminal first, or every answer stacks under the last.
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            node.terminalEvent = "";
            // All index fields are set to -1 and no options are attached, so the node carries only
            // its text and, where Buy sets one, a clip.
            node.buyItemIndex = -1;
            node.buyVehicleIndex = -1;
            node.buyRerouteToMoon = -1;
            node.displayPlanetInfo = -1;
            node.shipUnlockableID = -1;
            node.creatureFileID = -1;
            node.storyLogFileID = -1;
            node.playSyncedClip = -1;
            node.itemCost = 0;
            node.isConfirmationNode = false;
            node.acceptAnything = false;
            node.overrideOptions = false;
            node.terminalOptions = new CompatibleNoun[0];
            return node;
        }
    }

    [HarmonyPatch]
    internal static class TerminalPatches
    {
        /// <summary>
        /// Carries the answer from the prefix to the postfix of the same ParsePlayerSentence call;
        /// the postfix clears it again.
        /// </summary>
        private static TerminalNode _handled;

        // Runs early; returning false skips the game's own parsing for our commands.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ParsePrefix(Terminal __instance, ref TerminalNode __result)
        {
            // Reset first, so a sentence this mod doesn't handle can't reuse a node from an
            // earlier call.
            _handled = null;

            string sentence;
            try
            {
                // The typed sentence is the last textAdded characters of the screen text; a count
                // of zero or one past the end defers to the game.
                string full = __instance.screenText.text;
                int added = __instance.textAdded;
                if (added <= 0 || added > full.Length) return true;
                sentence = full.Substring(full.Length - added);
            }
            catch { return true; }

            TerminalNode node;
            try { node = Commands.Handle(__instance, sentence); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Refit command failed: " + e);
                // An exception still produces an answer, so the game never parses a sentence this
                // mod tried to handle.
                node = Nodes.Make("The refit command hit an error. See the BepInEx log.");
            }

            // Null means the sentence isn't ours; returning true lets the game and other prefixes
            // run as usual.
            if (node == null) return true;
            _handled = node;
            __result = node;
            return false;
        }

        // Runs last, so no other postfix replaces the node we answered with.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ParsePostfix(ref TerminalNode __result)
        {
            if (_handled == null) return;
            // Puts back the node this mod answered with, in case a postfix that ran earlier
            // replaced it.
            __result = _handled;
            _handled = null;
        }

        // Leaving the terminal drops a question left waiting for an answer.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
        [HarmonyPostfix]
        private static void QuitPostfix()
        {
            // Only the question is dropped; a purchase already waiting on the host keeps its flag.
            Commands.ClearPending();
        }
    }
}
