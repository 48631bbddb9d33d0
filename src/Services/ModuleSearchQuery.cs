/*
 * Turns a free-text question into module catalog filters, then tests catalog names against those
 * filters. TryParse picks the module family from the longest matching phrase and extracts size and
 * rating by regex, trying a combined form first and looser fallbacks after. It converts the rating
 * letter to a class number, with E as 1 and A as 5. ToSymbol and MatchesRecordedName use the
 * values TryParse produces; MatchesRecordedName dereferences SymbolPrefix and DisplayName without
 * null checks, and TryParse always sets both.
 */
using System.Text.RegularExpressions;

namespace VenomAI.Services;
/// <summary>Validated catalog search filters from a user utterance.</summary>
public sealed record ModuleSearchQuery(string? SymbolPrefix, string? DisplayName, int? Size, int? Class, string? Rating)
{
    /// <summary>
    /// Each family maps spoken phrases to a symbol prefix and a display name. The text before the
    /// prefix's first underscore is dropped when names are matched.
    /// </summary>
    static readonly (string[] Phrases, string SymbolPrefix, string DisplayName)[] Families = [(new[]{"frame shift drive interdictor","fsd interdictor"},"int_fsdinterdictor","Frame Shift Drive Interdictor"),(new[]{"guardian frame shift drive booster","guardian fsd booster"},"int_guardianfsdbooster","Guardian Frame Shift Drive Booster"),(new[]{"frame shift drive","fsd","hyperdrive"},"int_hyperdrive","Frame Shift Drive"),(new[]{"power distributor","distributor"},"int_powerdistributor","Power Distributor"),(new[]{"power plant"},"int_powerplant","Power Plant"),(new[]{"thruster","thrusters"},"int_engine","Thrusters"),(new[]{"shield generator"},"int_shieldgenerator","Shield Generator"),(new[]{"shield booster"},"hpt_shieldbooster","Shield Booster"),(new[]{"fuel scoop"},"int_fuelscoop","Fuel Scoop"),(new[]{"cargo rack"},"int_cargorack","Cargo Rack"),(new[]{"limpet controller","drone controller"},"int_dronecontrol","Limpet Controller"),(new[]{"hull reinforcement","hull reinforcement package"},"int_hullreinforcement","Hull Reinforcement Package"),(new[]{"module reinforcement"},"int_modulereinforcement","Module Reinforcement Package"),(new[]{"life support"},"int_lifesupport","Life Support"),(new[]{"sensor","sensors"},"int_sensor","Sensors"),(new[]{"kill warrant scanner"},"hpt_crimescanner","Kill Warrant Scanner"),(new[]{"frame shift wake scanner","wake scanner"},"hpt_cloudscanner","Frame Shift Wake Scanner"),(new[]{"detailed surface scanner","surface scanner"},"int_detailedsurfacescanner","Detailed Surface Scanner"),(new[]{"auto field maintenance","afmu"},"int_repairer","Auto Field-Maintenance Unit"),(new[]{"refinery"},"int_refinery","Refinery"),(new[]{"beam laser"},"hpt_beamlaser","Beam Laser"),(new[]{"burst laser"},"hpt_pulselaserburst","Burst Laser"),(new[]{"pulse laser"},"hpt_pulselaser","Pulse Laser"),(new[]{"multi cannon","multi-cannon","multicannon"},"hpt_multicannon","Multi-cannon"),(new[]{"rail gun","railgun"},"hpt_railgun","Rail Gun"),(new[]{"fragment cannon"},"hpt_slugshot","Fragment Cannon"),(new[]{"cannon"},"hpt_cannon","Cannon"),(new[]{"missile rack","missile launcher"},"hpt_missilerack","Missile Rack"),(new[]{"mining laser"},"hpt_mininglaser","Mining Laser"),(new[]{"heat sink launcher","heat sink"},"int_heatsinklauncher","Heat Sink Launcher"),(new[]{"chaff launcher","chaff"},"int_chafflauncher","Chaff Launcher")];
    /// <summary>Parses common launcher questions without requiring an AI call.</summary>
    public static bool TryParse(string question, out ModuleSearchQuery query)
    {
        var lower=question.ToLowerInvariant();
        // The longest contained phrase wins: "size 3 fsd interdictor" matches both "fsd
        // interdictor" and "fsd", and the longer one chooses the interdictor. OrderByDescending is
        // stable, so equal lengths keep array order, and no match yields the default tuple.
        var match=Families.SelectMany(family=>family.Phrases.Select(phrase=>(family,phrase))).Where(candidate=>lower.Contains(candidate.phrase,StringComparison.Ordinal)).OrderByDescending(candidate=>candidate.phrase.Length).FirstOrDefault();
        // A default tuple has a null SymbolPrefix, which signals that no family phrase was found.
        if(match.family.SymbolPrefix is null){query=null!;return false;}
        // Matches combined forms such as "5A", "5-a" or "5 A"; the trailing \b rejects "5ab".
        var sizeAndRating=Regex.Match(question,@"\b(?<size>[1-8])\s*[- ]?\s*(?<rating>[A-E])\b",RegexOptions.IgnoreCase);
        int? size=sizeAndRating.Success?int.Parse(sizeAndRating.Groups["size"].Value):null,classNumber=null;
        var rating=sizeAndRating.Success?sizeAndRating.Groups["rating"].Value.ToUpperInvariant():null;
        if(size is null)
        {
            // "class 5" is read as the size here, not as the class number.
            var classPattern=Regex.Match(question,@"\b(?:size\s*|class\s*)(?<size>[1-8])\b",RegexOptions.IgnoreCase);
            if(classPattern.Success)size=int.Parse(classPattern.Groups["size"].Value);
        }
        if(rating is null)
        {
            // Accepts "rated A", "rating B", "A-rated" or "C rated".
            var ratingPattern=Regex.Match(question,@"\b(?:rated\s+|rating\s+)(?<rating>[A-E])\b|\b(?<rating>[A-E])\s*[- ]?rated\b",RegexOptions.IgnoreCase);
            if(ratingPattern.Success)rating=ratingPattern.Groups["rating"].Value.ToUpperInvariant();
        }
        // Rating A gives IndexOf 4, so class 5, and rating E gives class 1.
        classNumber=rating is null?null:"EDCBA".IndexOf(rating,StringComparison.Ordinal)+1;
        query=new(match.family.SymbolPrefix,match.family.DisplayName,size,classNumber,rating);
        return true;
    }
    /// <summary>Builds a deterministic catalog symbol for direct lookup.</summary>
    public string ToSymbol()=>$"{SymbolPrefix}_size{Size}_class{Class}";
    /// <summary>Checks recorded names during a deterministic catalog page.</summary>
    public bool MatchesRecordedName(string name)
    {
        // Underscores become spaces so symbol-style names compare against the spaced phrases.
        var normalized=name.Replace('_',' ').ToLowerInvariant();
        // "int_powerdistributor" becomes "powerdistributor" once its category part is dropped.
        var prefix=SymbolPrefix!.Substring(SymbolPrefix.IndexOf('_')+1).Replace("_"," ");
        // The name must name the family by display name or by stripped prefix before size and
        // class are checked.
        if(!(normalized.Contains(DisplayName!.ToLowerInvariant(),StringComparison.Ordinal)||normalized.Contains(prefix,StringComparison.Ordinal)||normalized.Contains(SymbolPrefix,StringComparison.Ordinal)))return false;
        // Size may appear as "size 5", as "5a", or through the class form.
        // The forms that name the other part are left out when that part wasn't asked for.
        if(Size is int size&&!Regex.IsMatch(normalized,$@"size\s*{size}\b|\b{size}\s*[a-e]\b"+(Class is null?"":$@"|class\s*{Class}\b"),RegexOptions.IgnoreCase))return false;
        // With Size 5, Class 5 and Rating A, a name containing "5a" passes through the last
        // alternative; matching ignores case.
        if(Class is int cls&&!Regex.IsMatch(normalized,$@"class\s*{cls}\b|size\s*{Size}\s*class\s*{cls}\b"+(Size is null?"":$@"|\b{Size}\s*{Rating}\b"),RegexOptions.IgnoreCase))return false;
        // Reaching here means the family and every requested filter matched.
        return true;
    }
}
