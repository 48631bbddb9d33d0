/*
 * Answers chat questions about where to get ship engineering work, returning a sentence, or null
 * when the question isn't about engineering. TryAnswerAsync checks keywords in the lowercased
 * question. It then either asks the remote community service for the nearest material trader or
 * technology broker, or narrows a built-in engineer table by name and module and ranks what's left
 * by distance from a nearby-systems query. Every remote call goes through one shared HttpClient
 * via GetJsonAsync, and the Property, Text and Number helpers read JSON without throwing on
 * missing or mistyped fields. Network, timeout and parse failures come back as apology strings,
 * not exceptions.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using VenomAI.Elite;
namespace VenomAI.Services;
/// <summary>
/// Owns an HttpClient, so it must be disposed when no longer needed.
/// </summary>
public sealed class EngineeringLookupService:IDisposable
{
 /// <summary>
 /// Base address; callers append an escaped system name and a route.
 /// </summary>
 private const string Ardent="https://api.ardent-insight.com/v2";
 private sealed record EngineerBase(string Name,string System,string Base,string Specialties);
 /// <summary>
 /// System names here are looked up in a case-insensitive distance dictionary. Specialties is free
 /// text that the module regex searches, so its wording decides which filters match.
 /// </summary>
 private static readonly EngineerBase[] Engineers=[
  new("Felicity Farseer","Deciat","Farseer Inc","Frame Shift Drives, thrusters, sensors, scanners"),new("Elvira Martuuk","Khun","Long Sight Base","Frame Shift Drives, shields, thrusters"),new("The Dweller","Wyrd","Black Hide","Power distributors, lasers"),new("Tod McQuinn","Wolf 397","Trophy Camp","Multi-cannons, rail guns"),new("Liz Ryder","Eurybia","Demolition Unlimited","Missiles, torpedoes, mines, armour"),new("Juri Ishmaak","Giryak","Pater's Memorial","Sensors, scanners, mining weapons"),new("Colonel Bris Dekker","Sol","Dekker's Yard","Frame Shift Drive Interdictors"),new("The Sarge","Beta-3 Tucani","The Beach","Cannons, limpet controllers"),new("Zacariah Nemo","Yoru","Nemo Cyber Party Base","Fragment cannons"),new("Marco Qwent","Sirius","Qwent Research Base","Power plants, power distributors"),new("Professor Palin","Arque","Abel Laboratory","Thrusters, Frame Shift Drives"),new("Chloe Sedesi","Shenve","Cinder Dock","Thrusters, Frame Shift Drives"),new("Lori Jameson","Shinrarta Dezhra","Jameson Base","Sensors, scanners"),new("Lei Cheung","Laksak","Trader's Rest","Shield generators, sensors"),new("Ram Tah","Meene","Phoenix Base","Chaff, heat sinks, Guardian weapons"),new("Selene Jean","Kuk","Prospector's Rest","Armour, hull reinforcement"),new("Bill Turner","Alioth","Turner Metallics Inc","Sensors, plasma accelerators"),new("Didi Vatermann","Leesti","Vatermann LLC","Shield boosters"),new("Hera Tani","Kuwemaki","The Jet's Hole","Power plants, power distributors, sensors"),new("Broo Tarquin","Muang","Broo's Legacy","Pulse, burst, and beam lasers"),new("Tiana Fortune","Achenar","Fortune's Loss","Sensors, scanners, kill warrant scanners"),new("Mel Brandon","Luchtaine","The Brig","Frame Shift Drives, thrusters, shields"),new("Etienne Dorn","Los","Kraken's Retreat","Power plants, distributors, life support"),new("Marsha Hicks","Tir","The Watchtower","Multi-cannons, cannons, fragment cannons"),new("Petra Olmanova","Asura","Sanctuary","Armour, hull reinforcement, AFMUs")
 ];
 /// <summary>
 /// Returns null only when the question is outside this service's scope. Past that, every path
 /// returns a sentence. announceExternalLookup is awaited just before a remote call and is skipped
 /// on the early returns.
 /// </summary>
 public async Task<string?> TryAnswerAsync(string question,EliteLocation? location,Func<Task> announceExternalLookup)
 {
  var lower=question.ToLowerInvariant();
  bool engineering=lower.Contains("engineer")||lower.Contains("engineering")||lower.Contains("modification")||lower.Contains("blueprint");
  bool traderQuery=lower.Contains("material trader")||lower.Contains("trade materials"),brokerQuery=lower.Contains("technology broker")||lower.Contains("tech broker");
  if(!engineering&&!traderQuery&&!brokerQuery) return null;
  bool distanceQuery=lower.Contains("nearest")||lower.Contains("closest")||lower.Contains("how far")||lower.Contains("distance");
  // Questions about the user's own engineer progress are declined unless they also ask about
  // distance.
  if((lower.Contains("unlocked")||lower.Contains("access")||lower.Contains("my engineer")||lower.Contains("engineer progress")||lower.Contains("engineer rank"))&&!distanceQuery)
   return null;
  // Runs after the keyword checks, so unrelated questions still get null even without a location.
  if(location==null) return "I need your current star system from Elite's journal before I can find the nearest engineering services.";
  try
  {
   if(traderQuery||brokerQuery)
   {
    await announceExternalLookup();
    return await FindServiceAsync(location.SystemName,brokerQuery?"technology-broker":"material-trader",brokerQuery?"technology broker":"material trader");
   }
   // Picks the first engineer in table order whose full lowercased name appears in the question.
   var named=Engineers.FirstOrDefault(engineer=>lower.Contains(engineer.Name.ToLowerInvariant()));
   if(named!=null&&!distanceQuery)
    return $"{named.Name} works at {named.Base} in {named.System}. Their specialties include {named.Specialties}.";
   string? requestedWork=GetRequestedWork(lower);
   // A named engineer narrows the list to that one entry. A module filter can then rule them out,
   // leaving it empty. The module must not be the start of another module's name, so Frame Shift
   // Drive doesn't match Frame Shift Drive Interdictors, nor shield match shield boosters.
   var matching=Engineers.Where(engineer=>named==null||engineer.Name==named.Name).Where(engineer=>requestedWork==null||Regex.IsMatch(engineer.Specialties,Regex.Escape(requestedWork)+@"(?!s?\s+(?:interdictor|booster))",RegexOptions.IgnoreCase)).ToArray();
   if(matching.Length==0) return "I couldn't match that module to a specific engineer. Tell me the module or modification type, such as Frame Shift Drive, thrusters, shields, or power distributor.";
   await announceExternalLookup();
   // The 500 ly radius matches the wording of the not-found reply below.
   using var nearby=await GetJsonAsync($"{Ardent}/system/name/{Uri.EscapeDataString(location.SystemName)}/nearby?maxDistance=500");
   // Accepts either a bare array or an object with a "data" array. Anything else gives an
   // Undefined element, the loop is skipped, and only the current system stays known.
   var systems=nearby.RootElement.ValueKind==JsonValueKind.Array?nearby.RootElement:Property(nearby.RootElement,"data");
   // The current system is seeded at 0 so an engineer there is found even if the nearby list
   // leaves it out.
   var distances=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase){[location.SystemName]=0};
   if(systems.ValueKind==JsonValueKind.Array)
    foreach(var system in systems.EnumerateArray())
    {
     // Falls back to alternate field names. Entries missing either value are dropped rather than
     // guessed.
     string? name=Text(system,"name")??Text(system,"systemName");double? distance=Number(system,"distance")??Number(system,"distanceLy");
     if(name!=null&&distance!=null) distances[name]=distance.Value;
    }
   // Engineers whose system isn't in the distance data are left out. OrderBy is stable, so ties
   // keep table order.
   var nearest=matching.Where(engineer=>distances.ContainsKey(engineer.System)).OrderBy(engineer=>distances[engineer.System]).FirstOrDefault();
   if(nearest==null) return named!=null?$"{named.Name} works at {named.Base} in {named.System}. I couldn't verify its distance from {location.SystemName} in the nearby-system data.":$"I couldn't find a matching engineer within 500 light-years of {location.SystemName}. I can still list engineers if you name a module or modification.";
   double distanceLy=distances[nearest.System];
   // The unlock caveat is added only when the engineer was chosen by module, not by name.
   string condition=named==null?" The engineer's invitation and unlock requirements still apply.":"";
   // With no module keyword, the reply says "ship engineering"; 87.456 ly prints as 87.5.
   return $"The nearest engineer I found for {requestedWork??"ship engineering"} is {nearest.Name}, at {nearest.Base} in {nearest.System}, about {distanceLy:0.0} light-years away. Their specialties include {nearest.Specialties}.{condition} Community system-distance data may be incomplete.";
  }
  catch(HttpRequestException){return "I couldn't reach the Elite community data service just now. Please try that engineering lookup again.";}
  catch(TaskCanceledException){return "That engineering lookup timed out. Please try again in a moment.";}
  catch(JsonException){return "The Elite community service returned an unexpected response, so I couldn't verify that engineering location.";}
 }
 private async Task<string> FindServiceAsync(string currentSystem,string serviceKey,string serviceName)
 {
  // Any HTTP, timeout or JSON failure here reaches the catch blocks in TryAnswerAsync, because
  // that method awaits this call inside its try.
  using var response=await GetJsonAsync($"{Ardent}/system/name/{Uri.EscapeDataString(currentSystem)}/nearest/{serviceKey}");
  var services=response.RootElement.ValueKind==JsonValueKind.Array?response.RootElement:Property(response.RootElement,"data");
  if(services.ValueKind!=JsonValueKind.Array||services.GetArrayLength()==0) return $"I couldn't find a reported {serviceName} near {currentSystem}.";
  // Takes the first element as the nearest; no sorting or distance check happens here.
  var service=services[0];
  string station=Text(service,"stationName")??Text(service,"name")??"a station",system=Text(service,"systemName")??"an unlisted system";
  double? distance=Number(service,"distance")??Number(service,"distanceLy");
  return $"The nearest reported {serviceName} is {station} in {system}"+(distance==null?".":$", about {distance:0.0} light-years away.")+" Community service reports can be incomplete or out of date.";
 }
 /// <summary>
 /// Expects an already lowercased question. Entries are tried in order and the first one with any
 /// matching keyword wins, so "multicannon" gives multi-cannon before the later "cannon" entry can
 /// match. With no match, the default tuple's Work is null.
 /// </summary>
 private static string? GetRequestedWork(string question)
 {
  return new (string[] Keywords,string Work)[]{(new[]{"frame shift drive","fsd","jump range"},"Frame Shift Drive"),(new[]{"thruster","thrusters"},"thrusters"),(new[]{"power distributor","distributor"},"power distributor"),(new[]{"power plant"},"power plant"),(new[]{"shield generator","shields"},"shield"),(new[]{"shield booster"},"shield booster"),(new[]{"multi cannon","multicannon","rail gun"},"multi-cannon"),(new[]{"laser"},"laser"),(new[]{"cannon"},"cannon"),(new[]{"missile","torpedo","mine"},"missile"),(new[]{"scanner","sensor","detailed surface"},"sensor"),(new[]{"limpet"},"limpet"),(new[]{"armour","armor","hull reinforcement"},"armour"),(new[]{"heat sink","chaff"},"heat sink")}.FirstOrDefault(item=>item.Keywords.Any(question.Contains)).Work;
 }
 /// <summary>
 /// One client per service instance; requests exceeding 12 seconds surface as
 /// TaskCanceledException.
 /// </summary>
 private readonly HttpClient _http=new(){Timeout=TimeSpan.FromSeconds(12)};
 /// <summary>
 /// The caller owns the returned JsonDocument and must dispose it. The response is disposed only
 /// after the stream has been fully parsed.
 /// </summary>
 private async Task<JsonDocument> GetJsonAsync(string url){using var response=await _http.GetAsync(url);response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync();return await JsonDocument.ParseAsync(stream);}
 /// <summary>
 /// Returns a default element, whose ValueKind is Undefined, for non-objects or missing names, so
 /// callers test ValueKind instead of catching.
 /// </summary>
 private static JsonElement Property(JsonElement value,string name)=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(name,out var child)?child:default;
 /// <summary>
 /// A field holding a number rather than a string yields null.
 /// </summary>
 private static string? Text(JsonElement value,string name)=>Property(value,name).ValueKind==JsonValueKind.String?Property(value,name).GetString():null;
 /// <summary>
 /// A numeric value sent as a string, such as "12.5", yields null.
 /// </summary>
 private static double? Number(JsonElement value,string name)=>Property(value,name).ValueKind==JsonValueKind.Number&&Property(value,name).TryGetDouble(out double result)?result:null;
 public void Dispose()=>_http.Dispose();
}
/// <summary>
/// Positional record; NamePart may be omitted and then defaults to null.
/// </summary>
public sealed record ModuleSelection(string Label,string SymbolPart,string? NamePart=null);
