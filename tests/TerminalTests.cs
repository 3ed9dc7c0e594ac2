/*
 * Tests the typed refit commands end to end through the terminal's own parse and load path: each
 * test appends a line to the screen, has the terminal parse it and reads back the screen the
 * command leaves. The static constructor loads the plug-in twice, first alone with the console
 * captured and then after Ship Systems. The instance constructor reloads Ship Systems and resets
 * orbit, host, credits and recorded sounds before every test. Client purchases are staged by
 * setting ShipCommandController.IsHost to false and then calling HandOnRequests. Parallel runs are
 * off because every test shares one static terminal and static controller state.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Y4NGZCompany.ShipSystems;
using Y4NGZCompany.ShipSystems.Layout;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TypedRefits.Tests
{
    // The plug-in's state is static and Harmony patches a method once a process: the plug-in is
    // loaded once without Ship Systems (the path where binding fails), then as the start loads it,
    // and every test types at the one terminal as the start does.
    public class TerminalTests
    {
        /// <summary>
        /// The one terminal that every test types at. Its audio source records played clips, which
        /// the tests count and the instance constructor clears.
        /// </summary>
        private static readonly Terminal Terminal = new Terminal
        {
            terminalAudio = new AudioSource(),
            syncedAudios = new[] { new AudioClip() },
        };
        private static readonly string LogWithoutShipSystems;
        private static readonly string ScreenWithoutShipSystems;

        /// <summary>
        /// Typing "refits" before Ship Systems is loaded records the screen a player sees when
        /// binding has failed.
        /// </summary>
        static TerminalTests()
        {
            var console = Console.Out;
            var log = new StringWriter();
            // Swapped in because the plug-in's logger writes to the console, so the startup error
            // can be read back as text.
            Console.SetOut(log);
            Chainloader.Load(typeof(Plugin));
            Console.SetOut(console);
            LogWithoutShipSystems = log.ToString();
            Terminal.terminalInUse = true;
            ScreenWithoutShipSystems = Type("refits");
            // Ship Systems goes first because Load registers and wakes types in the order given,
            // so this time Plugin's Awake finds it registered under its GUID.
            Chainloader.Load(typeof(ShipSystemsPlugin), typeof(Plugin));
        }

        // Each test starts a new game: nothing owned, in orbit, the host, $1000, no question open.
        public TerminalTests()
        {
            // Loading again makes a new instance and replaces the entry under the same GUID, so no
            // upgrade level carries over from an earlier test.
            Chainloader.Load(typeof(ShipSystemsPlugin));
            ShipCommandController.InOrbit = true;
            ShipCommandController.IsHost = true;
            // Quitting drops any question left open by the last test; the terminal is then put
            // back in use for the next line.
            Terminal.QuitTerminal();
            Terminal.terminalInUse = true;
            Terminal.groupCredits = 1000;
            Terminal.terminalAudio.played.Clear();
        }

        /// <summary>
        /// Setting textAdded to the typed length makes the parse take only those characters as the
        /// sentence. The node the parse picks replaces the screen text, which is why callers check
        /// the start of the result.
        /// </summary>
        private static string Type(string line)
        {
            Terminal.screenText.text += line;
            Terminal.textAdded = line.Length;
            Terminal.LoadNewNode(Terminal.ParsePlayerSentence());
            return Terminal.screenText.text;
        }

        private static void SendRequest(string refit)
        {
            // As a client, confirming sends a request rather than buying. IsHost stays false until
            // the next test's constructor resets it.
            ShipCommandController.IsHost = false;
            Type("refit " + refit);
            Assert.Contains("Waiting for the host to confirm...", Type("confirm"));
        }

        [Fact]
        public void WithoutShipSystemsTheErrorIsLoggedAndCommandsStayOff()
        {
            Assert.Contains("[Error : TypedRefits] Ship Systems is not loaded.", LogWithoutShipSystems);
            Assert.Contains("Typed refit commands are off.", LogWithoutShipSystems);
            Assert.Contains("does not know \"refits\"", ScreenWithoutShipSystems);
            // The same terminal now answers, because the static constructor loaded the plug-in
            // again after Ship Systems.
            Assert.StartsWith("SHIP REFITS", Type("refits"));
        }

        [Fact]
        public void ListShowsCreditsPricesLevelsOwnedAndTheOrbitNote()
        {
            foreach (var def in ShipUpgradeCatalog.All) def.Enabled = false;
            try { Assert.Contains("No refits are offered.", Type("refits")); }
            finally { foreach (var def in ShipUpgradeCatalog.All) def.Enabled = def.Id != ShipUpgradeId.HullPlating; }

            string list = Type("refits");
            Assert.Contains(" 1. Auto Turret I ............ $250\n", list);
            Assert.DoesNotContain("in orbit", list);
            // Buying Auto Turret I ($250) and Scrap Scanner ($150) takes $1000 to $600. Numbering
            // stays fixed, so entry 1 becomes level II and entry 2 shows OWNED.
            Type("refit 1"); Type("confirm");
            Type("refit 2"); Type("confirm");
            ShipCommandController.InOrbit = false;
            list = Type("refits");
            Assert.Contains("Credits: $600\n", list);
            Assert.Contains(" 1. Auto Turret II ........... $500 (have 1/3)\n", list);
            Assert.Contains(" 2. Scrap Scanner ............ OWNED\n", list);
            Assert.Contains(" 3. Scrap Magnet ............. $400\n", list);
            Assert.Contains("Refits can only be bought in orbit.", list);
            // Turned off, or needing a mod that is not loaded: not listed.
            Assert.DoesNotContain("Hull Plating", list);
            Assert.DoesNotContain("Cruiser Winch", list);
        }

        [Fact]
        public void RefitAsksTheQuestion()
        {
            string question = Type("refit auto turret");
            Assert.StartsWith("Buy AUTO TURRET I for $250?\nFires at anything", question);
            // $1000 less the $250 price gives $750.
            Assert.Contains("Credits: $1000 -> $750", question);
            Assert.Contains("Type CONFIRM to buy or DENY to cancel.", question);
        }

        [Fact]
        public void RefitRefusesAndAsksNothing()
        {
            Assert.StartsWith("No refit called \"hull plating\".", Type("refit hull plating"));
            Assert.StartsWith("\"scrap\" matches more than one refit:\n\n  Scrap Scanner\n  Scrap Magnet\n", Type("refit scrap"));
            // The missing prerequisite is reported before any check of price.
            Assert.StartsWith("Scrap Magnet needs Scrap Scanner installed first.", Type("refit magnet"));
            Type("refit scanner"); Type("confirm");
            Assert.StartsWith("Scrap Scanner is already installed.", Type("refit scanner"));
            Terminal.groupCredits = 100;
            Assert.StartsWith("Auto Turret costs $250. Not enough credits.\nYou have $100.", Type("refit 1"));
            ShipCommandController.InOrbit = false;
            // Credits are still $100 here, so the orbit check is made before the credit check.
            Assert.StartsWith("Auto Turret can only be installed while the ship is in orbit.", Type("refit 1"));
            // None of the refusals opened a question, so "confirm" falls through to the game's
            // parser.
            Assert.Contains("does not know \"confirm\"", Type("confirm"));
        }

        [Theory]
        [InlineData("3", "Scrap Magnet needs")]             // by number, the last one
        [InlineData("4", "No refit called")]                // one past the end: no name matching
        [InlineData("Auto  Turret", "Buy AUTO TURRET I")]   // the exact name
        [InlineData("scrapscanner", "Buy SCRAP SCANNER")]   // the exact key
        [InlineData("aut", "Buy AUTO TURRET I")]            // a prefix
        [InlineData("tur", "Buy AUTO TURRET I")]            // the start of a later word
        [InlineData("tu", "No refit called")]               // under three letters: no word start
        [InlineData("canner", "Buy SCRAP SCANNER")]         // a substring of three letters or more
        [InlineData("sc", "\"sc\" matches more than one")]  // ambiguous within one stage
        public void RefitMatchesByNumberNamePrefixWordStartAndSubstring(string arg, string answer)
        {
            // With Hull Plating off, the numbers run 1 Auto Turret, 2 Scrap Scanner, 3 Scrap
            // Magnet, which is why "3" hits the missing prerequisite.
            Assert.StartsWith(answer, Type("refit " + arg));
        }

        [Fact]
        public void ConfirmBuysAndDenyCancels()
        {
            Type("refit 1");
            Assert.StartsWith("Auto Turret installed for $250. Credits left: $750.", Type("confirm"));
            Assert.Single(Terminal.terminalAudio.played);
            Type("refit 1");
            Assert.StartsWith("Cancelled. Nothing was bought.", Type("deny"));
            Assert.Equal(750, Terminal.groupCredits);
            Assert.Equal(1, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.AutoTurret));
        }

        [Fact]
        public void TheQuestionLasts120SecondsAndAnyOtherLineEndsIt()
        {
            // Reflection reaches the private time stamp of the open question so that its age can
            // be set without waiting.
            var since = typeof(Plugin).Assembly.GetType("TypedRefits.Commands")
                .GetField("_pendingSince", BindingFlags.NonPublic | BindingFlags.Static);
            Type("refit 1");
            // 121 seconds is past the 120-second limit, so the question has lapsed; 110 seconds
            // below is still inside it, and "yes" confirms.
            since.SetValue(null, Time.realtimeSinceStartup - 121f);
            Assert.Contains("does not know \"confirm\"", Type("confirm"));

            Type("refit 1");
            since.SetValue(null, Time.realtimeSinceStartup - 110f);
            Assert.StartsWith("Auto Turret installed", Type("yes"));

            Type("refit 1");
            Assert.StartsWith("SHIP REFITS", Type("refits"));
            Assert.Contains("does not know \"confirm\"", Type("confirm"));
            // $1000 less the one purchase of $250 made by "yes"; the question ended by "refits"
            // bought nothing.
            Assert.Equal(750, Terminal.groupCredits);
        }

        [Fact]
        public void TheHostsVerdictIsShown()
        {
            SendRequest("2");
            ShipCommandController.Instance.HandOnRequests();
            // $1000 less $150 for Scrap Scanner gives $850 once the host handles the request.
            Assert.StartsWith("Scrap Scanner installed for $150. Credits left: $850.\n\nType REFITS", Terminal.screenText.text);
            Assert.Single(Terminal.terminalAudio.played);
        }

        [Fact]
        public void TheVerdictIsShownOnlyForASentRequestOnATerminalInUse()
        {
            // A refusal is shown, with no sound.
            SendRequest("2");
            Terminal.groupCredits = 0;
            ShipCommandController.Instance.HandOnRequests();
            Assert.StartsWith("Scrap Scanner costs $150. Not enough credits.", Terminal.screenText.text);
            Assert.Empty(Terminal.terminalAudio.played);

            Terminal.groupCredits = 1000;
            SendRequest("2");
            Terminal.terminalInUse = false;
            // The host still buys: $1000 less $150 gives $850, but the screen is left unchanged
            // because the terminal is not in use.
            ShipCommandController.Instance.HandOnRequests();
            Assert.Contains("Waiting for the host", Terminal.screenText.text);

            // A request that this plug-in did not send.
            Terminal.terminalInUse = true;
            ShipCommandController.Instance.TryPurchaseUpgradeFromTerminal(ShipUpgradeId.AutoTurret, 1, Terminal, out _);
            ShipCommandController.Instance.HandOnRequests();
            Assert.Contains("Waiting for the host", Terminal.screenText.text);
            // $850 less $250 for the Auto Turret request gives $600: both requests went through,
            // though neither verdict was shown.
            Assert.Equal(600, Terminal.groupCredits);
        }

        [Fact]
        public void LeavingTheTerminalDropsTheQuestion()
        {
            Type("refit 1");
            Terminal.QuitTerminal();
            Terminal.terminalInUse = true;
            Assert.Contains("does not know \"confirm\"", Type("confirm"));
            // The credits show that nothing was bought.
            Assert.Equal(1000, Terminal.groupCredits);
        }

        [Fact]
        public void OtherInputReachesTheGamesParser()
        {
            // "refitsx" is not taken as "refits", and Equal shows that the game's reply replaces
            // the whole screen.
            Assert.Equal("The terminal does not know \"refitsx now\".\n\n", Type("refitsx now"));
        }
    }
}
