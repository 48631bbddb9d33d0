/*
 * Recognises questions asking which ship the user is in, and answers them. IsOverviewQuestion
 * normalises the text and uses keyword and phrase patterns to decide whether it asks for a general
 * ship overview. BuildOverview then turns the current ship identity and status into a short reply.
 * That reply combines a model and manufacturer profile from a JSON catalogue embedded in the
 * assembly, loaded once on first use, with a hand-written role note from an in-code table. Both
 * tables are keyed by the ship's symbol and ignore letter case, and CleanName tidies free-text
 * names before they are used in a reply.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using VenomAI.Elite;

namespace VenomAI.Services
{
    /// <summary>
    /// Holds no state apart from two lookup tables, so its methods can be called in any order. The
    /// catalogue is only read once an overview gets past the SRV, fighter and missing-data checks.
    /// </summary>
    public static class ShipBriefingService
    {
        /// <summary>
        /// Wrapped in Lazy so the embedded resource is parsed on first access to Value, not when
        /// the class is initialised. With this constructor Lazy is thread-safe and caches any
        /// exception from LoadCatalogue, so a missing or malformed resource makes every later
        /// access throw the same error.
        /// </summary>
        static readonly Lazy<Dictionary<string, Profile>> Catalogue =
            new(LoadCatalogue);

        /// <summary>
        /// Returns false for questions about details and true only for a general "what is my ship"
        /// style request. The text must not be null, because it is lowercased before anything else.
        /// </summary>
        public static bool IsOverviewQuestion(string text)
        {
            // Punctuation and any character outside a-z, 0-9 and whitespace becomes a space. For
            // example, "What's my ship?" becomes "what s my ship ", which the "s" alternative in
            // the last pattern below accepts.
            var normalized = Regex.Replace(text.ToLowerInvariant(),
                @"[^a-z0-9\s]", " ");
            // Collapses runs of whitespace, including tabs and the spaces inserted for
            // punctuation, into single spaces.
            normalized = Regex.Replace(normalized, @"\s+", " ");

            // Any whole-word mention of targets, purchases, equipment, cargo or condition rejects
            // the question first. So "tell me about my ship's weapons" returns false even though
            // it would also match the phrase patterns below.
            if (Regex.IsMatch(normalized,
                @"\b(?:target|enemy|contact|buy|purchase|modules?|loadout|weapons?|ammunition|cargo|damage|health|condition|fuel|problems?)\b"))
            {
                return false;
            }

            return Regex.IsMatch(normalized,
                @"\bwhat\s+(?:ship|vessel|spaceship)\s+(?:(?:am\s+i|are\s+we)\s+(?:in|flying|piloting)|do\s+(?:i|we)\s+have)\b")
                || Regex.IsMatch(normalized,
                    @"\b(?:what\s+can\s+you\s+tell\s+me\s+about|tell\s+me\s+about|describe|give\s+me\s+(?:a\s+)?(?:quick\s+)?(?:overview|rundown|description)\s+of)\s+(?:my|this|our|the(?:\s+current)?)\s+(?:ship|vessel|spaceship)\b")
                || Regex.IsMatch(normalized,
                    @"\bwhat\s+(?:is|s)\s+(?:my|our|this)\s+ship\b");
        }

        /// <summary>
        /// The checks run in order, and being in an SRV or a fighter wins even when ship data is
        /// present. A null status skips both through the null-conditional access and lands in the
        /// missing-data reply. After the first three checks ship.Symbol is used as a dictionary
        /// key, so it must not be null, since the dictionary lookups reject a null key.
        /// </summary>
        public static string BuildOverview(EliteShipIdentity? ship,
            EliteStatus? status)
        {
            if (status?.InSrv == true)
            {
                return "You're currently in your SRV. Return to your ship for a current-ship overview.";
            }

            if (status?.InFighter == true)
            {
                return "You're currently in a ship-launched fighter. Return to your main ship for its name and model overview.";
            }

            // Reached with both arguments present only when the player is in neither vehicle;
            // either argument missing gives the same reply.
            if (ship == null || status == null)
            {
                return "I can't identify your current ship yet. Check that Elite is running and Venom can read its journal and status data.";
            }

            // The custom ship name is optional; null selects the wording that leaves the name out.
            var name = CleanName(ship.Name);
            // The catalogue lookup ignores case, so a symbol that differs from the stored key only
            // in letter case still matches.
            if (!Catalogue.Value.TryGetValue(ship.Symbol, out var profile))
            {
                // Without a catalogue entry, the model falls back from the localised name to the
                // raw symbol and then to a fixed phrase. Each candidate is cleaned first, so a
                // whitespace-only localised name is skipped rather than used.
                var model = CleanName(ship.LocalisedModel)
                    ?? CleanName(ship.Symbol)
                    ?? "an unidentified model";
                var unknownIntroduction = name == null
                    ? $"Your recorded ship is {model}."
                    : $"Your ship is {name}, recorded as {model}.";
                return $"{unknownIntroduction} I don't have reliable manufacturer or role notes for that model yet.";
            }

            // The article "a" is fixed, whatever the model name begins with.
            var introduction = name == null
                ? $"You're flying a {profile.Model}, built by {profile.Manufacturer}."
                : $"You're flying {name}, a {profile.Model} built by {profile.Manufacturer}.";

            // Notes are read only after a catalogue hit, using the same symbol and the same
            // case-insensitive matching. A catalogue entry with no note still gets its
            // introduction, followed by a generic sentence.
            return $"{introduction} {(Notes.GetValueOrDefault(ship.Symbol) ?? "I don't have verified role notes for this model yet.")}";
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only input. Otherwise it trims and collapses
        /// each run of whitespace, tabs and newlines included, into one space, so "  Night \t Owl "
        /// becomes "Night Owl".
        /// </summary>
        internal static string? CleanName(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : Regex.Replace(value.Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Runs once, through the Lazy field. The resource name must match the embedded asset's
        /// manifest name exactly; otherwise the stream is null and an InvalidOperationException is
        /// thrown.
        /// </summary>
        static Dictionary<string, Profile> LoadCatalogue()
        {
            using var stream = typeof(ShipBriefingService).Assembly
                .GetManifestResourceStream("VenomAI.Assets.ship-catalogue.json")
                ?? throw new InvalidOperationException("Ship catalogue resource is missing.");
            // A JSON document that is literally null yields an empty array. That gives an empty
            // catalogue, in which every ship takes the unknown-model path.
            var profiles = JsonSerializer.Deserialize<Profile[]>(stream)
                ?? Array.Empty<Profile>();
            // Keys ignore case, so two entries whose symbols differ only by case make ToDictionary
            // throw an ArgumentException during loading, just as exact duplicates do.
            return profiles.ToDictionary(profile => profile.Symbol,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Role notes keyed by the same ship symbols as the catalogue. A key missing here only
        /// loses the specific note. A key absent from the catalogue is never read, because
        /// BuildOverview looks here only after a catalogue match.
        /// </summary>
        static readonly Dictionary<string, string> Notes = new(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Adder"] = "A compact multipurpose ship, generally suited to light trading, exploration and early missions. It offers useful cargo space for a small hull.",
            ["TypeX_3"] = "A medium combat ship, generally suited to bounty hunting and sustained fighting. It's the more heavily protected member of the Chieftain family.",
            ["TypeX"] = "A medium combat ship, generally suited to bounty hunting and anti-xeno combat when appropriately equipped. Its agile handling is a key strength.",
            ["TypeX_2"] = "A medium combat ship suited to combat support and bounty hunting. Unlike the Chieftain, it can carry a ship-launched fighter.",
            ["Anaconda"] = "A large multipurpose ship suited to exploration, cargo hauling or heavy combat with the right fit. Its flexible internal space is its standout feature.",
            ["Asp"] = "A medium multipurpose explorer, generally suited to long-distance exploration, light trading and missions. Its broad cockpit canopy gives an excellent view.",
            ["Asp_Scout"] = "A medium scout suited to exploration and lighter missions. It's a lighter, more agile alternative to the Asp Explorer.",
            ["BelugaLiner"] = "A large passenger liner, generally suited to passenger transport and sightseeing. It can fit luxury cabins and requires a large landing pad.",
            ["Explorer_NX"] = "A large exploration ship, generally suited to deep-space expeditions and planetary exploration. It supports specialised Mark Two exploration modules.",
            ["CobraMkIII"] = "A small multipurpose ship suited to trading, exploration, missions and light combat. Its versatility makes it a classic all-rounder.",
            ["CobraMkIV"] = "A small multipurpose ship suited to trading, mining and general missions. It trades some of the Mark Three's speed for more internal space.",
            ["CobraMkV"] = "A modern small multipurpose ship suited to trading, mining, exploration and combat with the right fit. It combines flexible internal space with a small landing-pad footprint.",
            ["Corsair"] = "A medium multipurpose ship suited to trading, missions and combat with the right fit. It brings Gutamaya's design style to a medium landing pad.",
            ["DiamondBackXL"] = "A small exploration ship, generally suited to long-distance travel and reconnaissance. It combines strong jump-range potential with access to small landing pads.",
            ["DiamondBack"] = "A small scout suited to reconnaissance, exploration and light combat. Its compact, agile hull is useful for quick missions.",
            ["Dolphin"] = "A small passenger ship suited to passenger transport, sightseeing and exploration. It can fit luxury cabins while still using small landing pads.",
            ["Eagle"] = "A small combat ship, generally suited to light combat and combat training. Its manoeuvrability is its defining feature.",
            ["Federation_Dropship_MkII"] = "A medium combat ship suited to bounty hunting and close-range fighting. Its tough hull and agile handling favour aggressive combat.",
            ["Federation_Corvette"] = "A large heavy combat ship, generally suited to sustained fighting and bounty hunting. Its two huge hardpoints are its signature feature.",
            ["Federation_Dropship"] = "A medium armoured multipurpose ship suited to transport, missions and combat support. It has flexible internal space in a tough hull.",
            ["Federation_Gunship"] = "A medium combat support ship suited to heavy firepower and fighter-assisted combat. It combines numerous hardpoints with support for a fighter hangar.",
            ["FerDeLance"] = "A medium combat specialist, generally suited to bounty hunting and ship-to-ship combat. Its huge hardpoint gives it substantial concentrated firepower.",
            ["Hauler"] = "A small entry-level transport, generally suited to light trading, courier work and budget exploration. Its lightweight hull is useful for economical travel.",
            ["Empire_Trader"] = "A large multipurpose ship suited to trading, mining and general missions. It's quick for its size, but still needs a large landing pad.",
            ["Empire_Courier"] = "A small combat and courier ship suited to light combat, reconnaissance and fast missions. It combines a compact hull with strong shield potential.",
            ["Cutter"] = "A large multipurpose ship suited to bulk trading, mining and heavy combat with the right fit. Its substantial cargo and shield potential are major strengths.",
            ["Empire_Eagle"] = "A small combat ship suited to interception and light combat. It's a fast Gutamaya development of the Eagle design.",
            ["Independant_Trader"] = "A medium utility transport suited to trading, mining and combat support. Unusually for a compact freighter, it can carry a ship-launched fighter.",
            ["SmallCombat01_NX"] = "A small combat specialist suited to interception and close-range fighting. Its specialised boost thrusters emphasise agility during combat manoeuvres.",
            ["Krait_MkII"] = "A medium multipurpose ship suited to combat, missions and trading with the right fit. Its ability to carry a fighter adds combat flexibility.",
            ["Krait_Light"] = "A medium multipurpose ship especially suited to exploration and fast travel. It's a lighter alternative to the Krait Mark Two.",
            ["Mamba"] = "A medium combat ship, generally suited to fast attack runs and bounty hunting. High straight-line speed is a central feature of its design.",
            ["Mandalay"] = "A medium exploration ship, generally suited to long-distance travel and planetary exploration. Its design is optimised for exploration and supercruise overcharge.",
            ["Orca"] = "A large passenger ship suited to passenger transport and sightseeing. It combines luxury-cabin support with a sleek, fast liner design.",
            ["PantherMkII"] = "A large heavy freighter, generally suited to bulk cargo transport and large-scale trade. Its extensive internal space puts hauling at the heart of its design.",
            ["Python"] = "A medium multipurpose ship suited to trading, mining, missions and combat with the right fit. Its cargo potential and medium-pad access make it highly versatile.",
            ["Python_NX"] = "A medium combat ship suited to bounty hunting and heavy ship-to-ship fighting. Its six weapon hardpoints distinguish it from the original multipurpose Python.",
            ["SideWinder"] = "A small multipurpose ship suited to learning, courier work and light missions. Its low cost and nimble handling make it a useful starter ship.",
            ["Type9_Military"] = "A large combat-focused ship suited to heavy combat support and defensive operations. It develops the Type-Nine platform into a heavily armed defender.",
            ["LakonMiner"] = "A medium dedicated mining ship, generally suited to asteroid mining and resource extraction. It supports specialised Mark Two mining equipment.",
            ["Type6"] = "A medium transport, generally suited to cargo hauling and trading. It offers useful freight capacity while retaining access to medium landing pads.",
            ["Type7"] = "A large cargo transport, generally suited to bulk trading and freight missions. Its tall hull requires a large landing pad.",
            ["Type8"] = "A medium cargo transport, generally suited to trading and freight missions. It combines substantial cargo space with medium-pad access and modern supercruise-overcharge handling.",
            ["Type9"] = "A large cargo hauler, generally suited to bulk trading, freight missions and mining with the right fit. It favours cargo capacity over speed and agility.",
            ["Viper"] = "A small combat ship, generally suited to interception, bounty hunting and light combat. Speed is one of its main strengths.",
            ["Viper_MkIV"] = "A small combat ship suited to bounty hunting and general missions. It trades some of the Mark Three's speed for greater durability and internal space.",
            ["Vulture"] = "A small dedicated combat ship, generally suited to bounty hunting and close-range fighting. Its two large hardpoints give it impressive firepower for its size.",
        };

        /// <summary>
        /// One catalogue entry as read from the embedded JSON. Symbol is the lookup key, while
        /// Model and Manufacturer fill the introduction sentence.
        /// </summary>
        sealed record Profile(string Symbol, string Model,
            string Manufacturer, int Size);
    }
}
