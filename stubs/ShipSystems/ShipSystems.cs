// A small working replacement for Ship Systems, the plug-in that holds the refit logic TypedRefits
// reaches by reflection: the catalogue, levels, prices, credits, orbit, host and client. Only the
// types and members that TypedRefits binds, and what the start sets, are here.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Y4NGZCompany.ShipSystems.Layout;

namespace Y4NGZCompany.ShipSystems
{
    [BepInPlugin(Guid, "Ship Systems", "0.1.0")]
    public class ShipSystemsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.y4ngz.company.shipsystems";

        // Each load is a new game: no refit owned, no request waiting.
        private void Awake()
        {
            ShipCommandController.Instance = new ShipCommandController();
            Logger.LogInfo("Ship Systems loaded.");
        }
    }
}

namespace Y4NGZCompany.ShipSystems.Layout
{
    public enum ShipUpgradeId { AutoTurret, ScrapScanner, ScrapMagnet, HullPlating, CruiserWinch }

    public enum ShipUpgradePurchaseResult
    {
        Success = 0,
        RequestSent = 1,
        NotEnoughCredits = 2,
        MaxLevelReached = 3,
        NotInOrbit = 4,
        TurnedOff = 5,
        WrongLevel = 6,
        NeedsOtherRefit = 7,
    }

    public class ShipUpgradeDefinition
    {
        public ShipUpgradeId Id { get; set; }
        public string Title { get; set; }
        public string ShortDescription { get; set; }
        public int MaxLevel { get; set; }
        // Level n costs n times this.
        public int BasePrice { get; set; }
        // False when the config turns the refit off.
        public bool Enabled { get; set; } = true;
        // The GUID of the mod this refit needs, if any.
        public string RequiredModGuid { get; set; }
        // A refit that must be installed first, if any.
        public ShipUpgradeId? Requires { get; set; }
    }

    public static class ShipUpgradeCatalog
    {
        public static IReadOnlyList<ShipUpgradeDefinition> All { get; } = new[]
        {
            new ShipUpgradeDefinition { Id = ShipUpgradeId.AutoTurret, Title = "Auto Turret", MaxLevel = 3, BasePrice = 250,
                ShortDescription = "Fires at anything that comes through the ship's door uninvited." },
            new ShipUpgradeDefinition { Id = ShipUpgradeId.ScrapScanner, Title = "Scrap Scanner", MaxLevel = 1, BasePrice = 150,
                ShortDescription = "Marks scrap through walls on the ship's monitor." },
            new ShipUpgradeDefinition { Id = ShipUpgradeId.ScrapMagnet, Title = "Scrap Magnet", MaxLevel = 1, BasePrice = 400,
                ShortDescription = "Pulls loose scrap near the ship aboard.", Requires = ShipUpgradeId.ScrapScanner },
            new ShipUpgradeDefinition { Id = ShipUpgradeId.HullPlating, Title = "Hull Plating", MaxLevel = 2, BasePrice = 300,
                ShortDescription = "Lets the ship take a harder landing.", Enabled = false },
            new ShipUpgradeDefinition { Id = ShipUpgradeId.CruiserWinch, Title = "Cruiser Winch", MaxLevel = 1, BasePrice = 200,
                ShortDescription = "Winches the cruiser back to the ship.", RequiredModGuid = "example.cruiser" },
        };

        internal static ShipUpgradeDefinition Get(ShipUpgradeId id) => All.First(d => d.Id == id);
    }

    public static class RefitModPresence
    {
        public static bool IsRequiredModPresent(ShipUpgradeId id)
        {
            string guid = ShipUpgradeCatalog.Get(id).RequiredModGuid;
            return guid == null || Chainloader.PluginInfos.ContainsKey(guid);
        }
    }

    public class ShipCommandController
    {
        // The game's state, set by the start: whether the ship is in orbit and this game is the host.
        public static bool InOrbit { get; set; } = true;
        public static bool IsHost { get; set; } = true;

        public static ShipCommandController Instance { get; internal set; }

        // The host's verdict on a request this client sent: the refit, the level asked for, the sentence.
        public static event Action<ShipUpgradeId, int, string> RefitPurchaseResultReceived;

        private readonly Dictionary<ShipUpgradeId, int> _levels = new Dictionary<ShipUpgradeId, int>();
        private readonly Queue<(ShipUpgradeId Id, int Level, int Cost, Terminal Terminal)> _requests =
            new Queue<(ShipUpgradeId, int, int, Terminal)>();

        public static void EnsureInstance()
        {
            if (Instance == null) Instance = new ShipCommandController();
        }

        public int GetUpgradeLevel(ShipUpgradeId id) => _levels.TryGetValue(id, out int level) ? level : 0;

        public ShipUpgradePurchaseResult GetUpgradeAvailability(ShipUpgradeId id)
        {
            var def = ShipUpgradeCatalog.Get(id);
            if (!InOrbit) return ShipUpgradePurchaseResult.NotInOrbit;
            if (GetUpgradeLevel(id) >= def.MaxLevel) return ShipUpgradePurchaseResult.MaxLevelReached;
            if (!def.Enabled) return ShipUpgradePurchaseResult.TurnedOff;
            if (def.Requires is ShipUpgradeId first && GetUpgradeLevel(first) == 0) return ShipUpgradePurchaseResult.NeedsOtherRefit;
            return ShipUpgradePurchaseResult.Success;
        }

        public bool TryGetRefitPrice(ShipUpgradeId id, int level, out int price)
        {
            var def = ShipUpgradeCatalog.Get(id);
            bool offered = def.Enabled && level <= def.MaxLevel;
            price = offered ? def.BasePrice * level : 0;
            return offered;
        }

        // The host buys at once; a client queues a request for the host.
        public ShipUpgradePurchaseResult TryPurchaseUpgradeFromTerminal(ShipUpgradeId id, int level, Terminal terminal, out int cost)
        {
            TryGetRefitPrice(id, level, out cost);
            if (IsHost) return Purchase(id, level, cost, terminal);
            _requests.Enqueue((id, level, cost, terminal));
            return ShipUpgradePurchaseResult.RequestSent;
        }

        // Stands in for the network: the host gets each queued request, checks and buys it as it
        // does its own, and its verdict reaches the client through RefitPurchaseResultReceived.
        public void HandOnRequests()
        {
            while (_requests.Count > 0)
            {
                var request = _requests.Dequeue();
                var result = Purchase(request.Id, request.Level, request.Cost, request.Terminal);
                RefitPurchaseResultReceived?.Invoke(request.Id, request.Level,
                    FormatPurchaseResult(result, request.Id, request.Cost, request.Terminal.groupCredits));
            }
        }

        // The host's checks, then the purchase: credits taken, level raised.
        private ShipUpgradePurchaseResult Purchase(ShipUpgradeId id, int level, int price, Terminal terminal)
        {
            var result = GetUpgradeAvailability(id);
            if (result != ShipUpgradePurchaseResult.Success) return result;
            if (level != GetUpgradeLevel(id) + 1) return ShipUpgradePurchaseResult.WrongLevel;
            if (terminal.groupCredits < price) return ShipUpgradePurchaseResult.NotEnoughCredits;
            terminal.groupCredits -= price;
            _levels[id] = level;
            return ShipUpgradePurchaseResult.Success;
        }

        public static string FormatPurchaseResult(ShipUpgradePurchaseResult result, ShipUpgradeId id, int cost, int credits)
        {
            var def = ShipUpgradeCatalog.Get(id);
            switch (result)
            {
                case ShipUpgradePurchaseResult.Success:
                    return def.Title + " installed for $" + cost + ". Credits left: $" + credits + ".";
                case ShipUpgradePurchaseResult.RequestSent:
                    return "Asked the host to install " + def.Title + " for $" + cost + ".";
                case ShipUpgradePurchaseResult.NotEnoughCredits:
                    return def.Title + " costs $" + cost + ". Not enough credits.";
                case ShipUpgradePurchaseResult.MaxLevelReached:
                    return def.Title + " is already at its last level.";
                case ShipUpgradePurchaseResult.NotInOrbit:
                    return def.Title + " can only be installed while the ship is in orbit.";
                case ShipUpgradePurchaseResult.TurnedOff:
                    return def.Title + " is turned off in the Ship Systems config.";
                case ShipUpgradePurchaseResult.WrongLevel:
                    return def.Title + " is no longer at the level you asked for. Check the list again.";
                case ShipUpgradePurchaseResult.NeedsOtherRefit:
                    return def.Title + " needs " + ShipUpgradeCatalog.Get(def.Requires.Value).Title + " installed first.";
                default:
                    return result.ToString();
            }
        }
    }
}
