/*
 * Holds a fixed, in-memory table of mining-pool connection presets and answers three narrowing
 * lookups over it: provider names, the coin labels offered by one provider, and the presets for
 * one provider and coin pair. All three lookups are LINQ queries over the same read-only list, so
 * a picker walks provider, then coin, then endpoint. Each query is deferred and re-runs on every
 * enumeration. Merged-reward coin labels such as "DOGE (via LTC)" are separate coin labels that
 * reuse the parent chain's endpoint URLs, so the same URL can appear under several coins.
 */
namespace BraroRia.Core;

/// <summary>
/// Vendor-published pool presets for one-click configuration application.
/// Each region/port is exposed as a separate entry so the GUI/CLI can pick a consistent pair.
/// </summary>
public static class PoolPresetCatalog
{
    /// <summary>Date the published-data links were last validated. Bump after re-checking.</summary>
    public const string CheckedDate = "2026-11-06";

    /// <summary>
    /// Yields each distinct provider string from Entries in the order it first appears. Enumerating
    /// it over the current table gives ten names, starting with ViaBTC and F2Pool and ending with
    /// Solo CKPool. Matching uses default string equality, which is case-sensitive and ordinal.
    /// Because the query is deferred, it walks the whole table again on every enumeration. A caller
    /// that needs a count or indexed access should materialise it, for example with ToList, rather
    /// than enumerating it repeatedly.
    /// </summary>
    public static IEnumerable<string> Providers => Entries.Select(p => p.Provider).Distinct();

    /// <summary>
    /// Filters Entries by exact, case-sensitive provider match and returns the distinct coin labels
    /// in first-appearance order. An unknown, differently cased or null provider yields an empty
    /// sequence, not an exception. Labels are opaque strings, so "NMC (via BTC)", "DGB (SHA-256)"
    /// and "DGB (Scrypt)" each count as a separate coin. Coins("ViaBTC") yields twelve labels: BTC,
    /// BCH, LTC, ZEC, DASH and KAS, followed by the six "(via BTC)" and "(via LTC)" merged labels,
    /// because those rows come later in the array.
    /// </summary>
    public static IEnumerable<string> Coins(string provider) =>
        Entries.Where(p => p.Provider == provider).Select(p => p.Coin).Distinct();

    /// <summary>
    /// Returns every preset whose provider and coin both match exactly, in array order, with no
    /// de-duplication. One pair usually maps to several endpoints, which differ in host, port,
    /// region or TLS scheme. For("AntPool", "BTC") yields three ss.antpool.com rows on ports 3333,
    /// 443 and 25. For("F2Pool", "BTC") yields 25 rows: 3 global, 4 each for the asia, na, euro,
    /// africa and latin hosts, and 2 stratum+ssl hosts. A pair with no match returns an empty
    /// sequence, so callers must handle having nothing to apply.
    /// </summary>
    public static IEnumerable<PoolPreset> For(string provider, string coin) =>
        Entries.Where(p => p.Provider == provider && p.Coin == coin);

    /// <summary>
    /// Built once, when the static property initializer runs, and wrapped by Array.AsReadOnly, so
    /// callers cannot add, remove or replace rows. Each row passes positional arguments: provider,
    /// coin label, algorithm name, stratum URL, a reference link, and an optional trailing note.
    /// Many rows omit the note, so PoolPreset must accept five or six arguments. Row order matters,
    /// because Providers, Coins and For all return results in first-appearance order; moving a
    /// block changes what the pickers list first. Provider and coin strings must be spelled
    /// identically across rows, since lookups use exact equality.
    /// </summary>
    public static IReadOnlyList<PoolPreset> Entries { get; } = Array.AsReadOnly(new PoolPreset[]
    {
        // ViaBTC
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.io:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.io:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "BTC", "SHA-256", "stratum+tcp://btc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. Merged NMC and FB rewards use BTC mining."),

        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.io:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.cc:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.cc:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.top:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.viabtc.top:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.powhashing.com:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. "),
        new("ViaBTC", "BCH", "SHA-256", "stratum+tcp://bch.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. "),

        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.io:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.cc:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.cc:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.top:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.viabtc.top:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "LTC", "Scrypt", "stratum+tcp://ltc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),

        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://mining.viabtc.io:3002",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://mining.viabtc.io:302",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://mining.viabtc.top:3002", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://mining.viabtc.top:302", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://zec.powhashing.com:3002",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "ZEC", "Equihash", "stratum+tcp://zec.powhashing.com:302",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),

        new("ViaBTC", "DASH", "X11", "stratum+tcp://mining.viabtc.io:3004",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "DASH", "X11", "stratum+tcp://mining.viabtc.io:304",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "DASH", "X11", "stratum+tcp://mining.viabtc.top:3004", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "DASH", "X11", "stratum+tcp://mining.viabtc.top:304",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "DASH", "X11", "stratum+tcp://dash.powhashing.com:3004", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "DASH", "X11", "stratum+tcp://dash.powhashing.com:304",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),

        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://mining.viabtc.io:315",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://mining.viabtc.io:3015",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://hash.viabtc.io:315",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://hash.viabtc.io:3015",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://kas.powhashing.com:315",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),
        new("ViaBTC", "KAS", "kHeavyHash", "stratum+tcp://kas.powhashing.com:3015",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information"),

        // F2Pool — vendor help: https://f2pool.io/mining/support/ (last checked 2026-11-06)
        new("F2Pool", "ALEO", "zkSNARK", "stratum+tcp://aleo.f2pool.com:4430", "https://f2pool.io/mining/support/", "Goldshell TCP endpoint."),
        new("F2Pool", "ALPH", "Blake3", "stratum+tcp://alph-asia.f2pool.com:5630", "https://f2pool.io/mining/support/", "ASIC port: 5630."),
        new("F2Pool", "ALPH", "Blake3", "stratum+tcp://alph-asia.f2pool.com:5600", "https://f2pool.io/mining/support/", "ASIC port: 5630."),
        new("F2Pool", "BCH", "SHA-256", "stratum+tcp://b4c.f2pool.com:1228", "https://f2pool.io/mining/support/"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc.f2pool.com:1314", "https://f2pool.io/mining/support/"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc.f2pool.com:25", "https://f2pool.io/mining/support/"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc.f2pool.com:3333", "https://f2pool.io/mining/support/"),
        new("F2Pool", "CFX", "Octopus", "stratum+tcp://cfx.f2pool.com:6800", "https://f2pool.io/mining/support/"),
        new("F2Pool", "DASH", "X11", "stratum+tcp://dash.f2pool.com:5588", "https://f2pool.io/mining/support/"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc.f2pool.com:8118", "https://f2pool.io/mining/support/"),
        new("F2Pool", "ETHW", "Ethash", "stratum+tcp://ethw.f2pool.com:6688", "https://f2pool.io/mining/support/"),
        new("F2Pool", "ETHW", "Ethash", "stratum+tcp://ethw.f2pool.com:6689", "https://f2pool.io/mining/support/"),
        new("F2Pool", "KDA", "Blake2S", "stratum+tcp://kda.f2pool.com:5400", "https://f2pool.io/mining/support/"),
        new("F2Pool", "KAS", "kHeavyHash", "stratum+tcp://kas.f2pool.com:1430", "https://f2pool.io/mining/support/"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc.f2pool.com:3335", "https://f2pool.io/mining/support/"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc.f2pool.com:5200", "https://f2pool.io/mining/support/"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc.f2pool.com:8888", "https://f2pool.io/mining/support/"),
        new("F2Pool", "SPACE", "SHA-256", "stratum+tcp://space.f2pool.com:5900", "https://f2pool.io/mining/support/"),
        new("F2Pool", "CKB", "Eaglesong", "stratum+tcp://ckb.f2pool.com:4300", "https://f2pool.io/mining/support/"),
        new("F2Pool", "NEXA", "NexaPow", "stratum+tcp://nexa.f2pool.com:3400", "https://f2pool.io/mining/support/"),
        new("F2Pool", "SC", "Blake2b", "stratum+tcp://sc.f2pool.com:7788", "https://f2pool.io/mining/support/"),
        new("F2Pool", "ZEC", "Equihash", "stratum+tcp://zec.f2pool.com:3357", "https://f2pool.io/mining/support/"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-asia.f2pool.com:1314", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-asia.f2pool.com:25", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-asia.f2pool.com:1315", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-asia.f2pool.com:3333", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-na.f2pool.com:1314", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-na.f2pool.com:25", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-na.f2pool.com:1315", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-na.f2pool.com:3333", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-euro.f2pool.com:1314", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-euro.f2pool.com:25", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-euro.f2pool.com:1315", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-euro.f2pool.com:3333", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-africa.f2pool.com:1314", "https://f2pool.io/mining/support/", "africa"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-africa.f2pool.com:25", "https://f2pool.io/mining/support/", "africa"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-africa.f2pool.com:1315", "https://f2pool.io/mining/support/", "africa"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-africa.f2pool.com:3333", "https://f2pool.io/mining/support/", "africa"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-latin.f2pool.com:1314", "https://f2pool.io/mining/support/", "latin"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-latin.f2pool.com:25", "https://f2pool.io/mining/support/", "latin"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-latin.f2pool.com:1315", "https://f2pool.io/mining/support/", "latin"),
        new("F2Pool", "BTC", "SHA-256", "stratum+tcp://btc-latin.f2pool.com:3333", "https://f2pool.io/mining/support/", "latin"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:3335", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:5200", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:8888", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-asia.f2pool.com:8008", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-asia.f2pool.com:8118", "https://f2pool.io/mining/support/", "asia"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:3335", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:5200", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:8888", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-na.f2pool.com:8008", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-na.f2pool.com:8118", "https://f2pool.io/mining/support/", "na"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:3335", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:5200", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "LTC", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:8888", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-euro.f2pool.com:8008", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "ETC", "Etchash", "stratum+tcp://etc-euro.f2pool.com:8118", "https://f2pool.io/mining/support/", "euro"),
        new("F2Pool", "ALEO", "zkSNARK", "stratum+ssl://aleo.f2pool.com:4420", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "BTC", "SHA-256", "stratum+ssl://btcssl-asia.f2pool.com:1300", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "BTC", "SHA-256", "stratum+ssl://btcssl-asia.f2pool.com:1301", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "ETC", "Etchash", "stratum+ssl://etcssl.f2pool.com:8180", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "ETC", "Etchash", "stratum+ssl://etcssl.f2pool.com:8181", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "ETHW", "Ethash", "stratum+ssl://ethwssl.f2pool.com:6698", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "ETHW", "Ethash", "stratum+ssl://ethwssl.f2pool.com:6699", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "KAS", "kHeavyHash", "stratum+ssl://kasssl.f2pool.com:1430", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "LTC", "Scrypt", "stratum+ssl://ltcssl.f2pool.com:5201", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("F2Pool", "LTC", "Scrypt", "stratum+ssl://ltcssl.f2pool.com:5202", "https://f2pool.io/mining/support/", " TLS requires compatible miner firmware."),
        new("Binance Pool", "BTC", "SHA-256", "stratum+tcp://sha256.poolbinance.com:8888",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "BTC", "SHA-256", "stratum+tcp://sha256.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "BTC", "SHA-256", "stratum+tcp://sha256.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "BTC", "SHA-256", "stratum+tcp://sha256.poolbinance.com:443",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "BTC", "SHA-256", "stratum+tcp://bs.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "BCH", "SHA-256", "stratum+tcp://bch.poolbinance.com:8888",  "https://www.binance.com/en-AE/support/faq/detail/67589b920ac3474aa4adea6575554c77"),
        new("Binance Pool", "BCH", "SHA-256", "stratum+tcp://bch.poolbinance.com:3333",  "https://www.binance.com/en-AE/support/faq/detail/67589b920ac3474aa4adea6575554c77"),
        new("Binance Pool", "BCH", "SHA-256", "stratum+tcp://bch.poolbinance.com:1800",  "https://www.binance.com/en-AE/support/faq/detail/67589b920ac3474aa4adea6575554c77"),
        new("Binance Pool", "BCH", "SHA-256", "stratum+tcp://bch.poolbinance.com:443",   "https://www.binance.com/en-AE/support/faq/detail/67589b920ac3474aa4adea6575554c77"),

        new("Binance Pool", "LTC", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "LTC", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "LTC", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "ETC", "Etchash", "stratum+tcp://etc.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETC", "Etchash", "stratum+tcp://etc.poolbinance.com:25",    "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETC", "Etchash", "stratum+tcp://etc.poolbinance.com:443",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETC", "Etchash", "stratum+tcp://etc.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETC", "Etchash", "stratum+tcp://etc.poolbinance.com:8888",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "ZEC", "Equihash", "stratum+tcp://zec.poolbinance.com:5300",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ZEC", "Equihash", "stratum+tcp://zec.poolbinance.com:5400",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ZEC", "Equihash", "stratum+tcp://zec.poolbinance.com:5500",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "ETHW", "Ethash", "stratum+tcp://ethw.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETHW", "Ethash", "stratum+tcp://ethw.poolbinance.com:25",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETHW", "Ethash", "stratum+tcp://ethw.poolbinance.com:443",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETHW", "Ethash", "stratum+tcp://ethw.poolbinance.com:3333",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "ETHW", "Ethash", "stratum+tcp://ethw.poolbinance.com:8888",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "RVN", "KawPow", "stratum+tcp://rvn.poolbinance.com:9000",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "RVN", "KawPow", "stratum+tcp://rvn.poolbinance.com:9100",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "RVN", "KawPow", "stratum+tcp://rvn.poolbinance.com:9200",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "DASH", "X11", "stratum+tcp://dash.poolbinance.com:443",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "DASH", "X11", "stratum+tcp://dash.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "DASH", "X11", "stratum+tcp://dash.poolbinance.com:3333",   "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "DASH", "X11", "stratum+tcp://dash.poolbinance.com:8888",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "CKB", "Eaglesong", "stratum+tcp://ckb.poolbinance.com:443",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CKB", "Eaglesong", "stratum+tcp://ckb.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CKB", "Eaglesong", "stratum+tcp://ckb.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CKB", "Eaglesong", "stratum+tcp://ckb.poolbinance.com:8888", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "KAS", "kHeavyHash", "stratum+tcp://kas.poolbinance.com:443",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "KAS", "kHeavyHash", "stratum+tcp://kas.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "KAS", "kHeavyHash", "stratum+tcp://kas.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "KAS", "kHeavyHash", "stratum+tcp://kas.poolbinance.com:8888", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("Binance Pool", "CFX", "Octopus", "stratum+tcp://cfx.poolbinance.com:443",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CFX", "Octopus", "stratum+tcp://cfx.poolbinance.com:1800",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CFX", "Octopus", "stratum+tcp://cfx.poolbinance.com:3333",  "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),
        new("Binance Pool", "CFX", "Octopus", "stratum+tcp://cfx.poolbinance.com:8888", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8"),

        new("AntPool", "BTC", "SHA-256", "stratum+tcp://ss.antpool.com:3333",  "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: NMC, FB. "),
        new("AntPool", "BTC", "SHA-256", "stratum+tcp://ss.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: NMC, FB. "),
        new("AntPool", "BTC", "SHA-256", "stratum+tcp://ss.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: NMC, FB. "),

        new("AntPool", "BCH", "SHA-256", "stratum+tcp://ss.antpool.com:3333",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "BCH", "SHA-256", "stratum+tcp://ss.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "BCH", "SHA-256", "stratum+tcp://ss.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins"),

        new("AntPool", "LTC", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888",  "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "LTC", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "LTC", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins", "Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        new("AntPool", "ETC", "Etchash", "stratum+tcp://stratum-etc.antpool.com:8008",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "ETC", "Etchash", "stratum+tcp://stratum-etc.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "ETC", "Etchash", "stratum+tcp://stratum-etc.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins"),

        new("AntPool", "ZEC", "Equihash", "stratum+tcp://stratum-zec.antpool.com:8899",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "ZEC", "Equihash", "stratum+tcp://stratum-zec.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "ZEC", "Equihash", "stratum+tcp://stratum-zec.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins"),

        new("AntPool", "DASH", "X11", "stratum+tcp://stratum-dash.antpool.com:6099",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "DASH", "X11", "stratum+tcp://stratum-dash.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "DASH", "X11", "stratum+tcp://stratum-dash.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins"),

        new("AntPool", "HNS", "Blake2B+SHA3", "stratum+tcp://hns.antpool.com:8025",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "KDA", "Blake2S", "stratum+tcp://kda.antpool.com:8026",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "DGB (SHA-256)", "SHA-256", "stratum+tcp://dgb-sha256d.antpool.com:8011",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "DGB (Scrypt)", "Scrypt", "stratum+tcp://dgb-scrypt.antpool.com:8012",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "CKB", "Eaglesong", "stratum+tcp://ckb.antpool.com:8018",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "RVN", "KawPow", "stratum+tcp://rvn.antpool.com:8003",  "https://www.antpool.com/auth/v3/index/poolcoins", "Requires compatible hardware; listing is not ASIC support certification."),

        new("AntPool", "KAS", "kHeavyHash", "stratum+tcp://kas.antpool.com:9031",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "KAS", "kHeavyHash", "stratum+tcp://kas.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "KAS", "kHeavyHash", "stratum+tcp://kas.antpool.com:445",   "https://www.antpool.com/auth/v3/index/poolcoins", " GPU endpoint, not an ASIC port."),

        new("AntPool", "XMR", "RandomX", "stratum+tcp://xmr.antpool.com:9005",  "https://www.antpool.com/auth/v3/index/poolcoins", "Requires compatible hardware; listing is not ASIC support certification."),
        new("AntPool", "XMR", "RandomX", "stratum+tcp://xmr.antpool.com:443",   "https://www.antpool.com/auth/v3/index/poolcoins", "Requires compatible hardware; listing is not ASIC support certification."),
        new("AntPool", "XMR", "RandomX", "stratum+tcp://xmr.antpool.com:25",  "https://www.antpool.com/auth/v3/index/poolcoins", "Requires compatible hardware; listing is not ASIC support certification."),

        new("AntPool", "ALPH", "Blake3", "stratum+tcp://alph.antpool.com:9034",  "https://www.antpool.com/auth/v3/index/poolcoins"),
        new("AntPool", "FB", "SHA-256", "stratum+tcp://fb.antpool.com:9037",  "https://www.antpool.com/auth/v3/index/poolcoins"),

        // HumPool
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.eu1.humpool.com:18083", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.eu1.humpool.com:18081", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.us1.humpool.com:18083", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.us1.humpool.com:18081", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.asia1.humpool.com:18083", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+tcp://kas.asia1.humpool.com:18081", "https://www.humpool.com/pool/index", "ASIC dedicated: 18083; low difficulty KS0/KS0 Pro: 18081. ALPH and RXD pools discontinued."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+ssl://kas.eu1.humpool.com:18082",  "https://www.humpool.com/pool/index", "Low difficulty. TLS requires compatible miner firmware."),
        new("HumPool", "KAS", "kHeavyHash", "stratum+ssl://kas.us1.humpool.com:18082",  "https://www.humpool.com/pool/index", "Low difficulty. TLS requires compatible miner firmware."),

        // Braiins Pool — https://academy.braiins.com/braiins-pool/btc-mining-setup
        new("Braiins Pool", "BTC", "SHA-256", "stratum+tcp://stratum.braiins.com:3333", "https://academy.braiins.com/braiins-pool/btc-mining-setup"),
        new("Braiins Pool", "BTC", "SHA-256", "stratum+tcp://stratum.braiins.com:443",  "https://academy.braiins.com/braiins-pool/btc-mining-setup"),

        // Luxor — https://docs.luxor.tech/platform/mining/getting-started
        new("Luxor", "BTC", "SHA-256", "stratum+tcp://btc.global.luxor.tech:700", "https://docs.luxor.tech/platform/mining/getting-started", "Use a registered Luxor subaccount and worker."),
        new("Luxor", "LTC", "Scrypt", "stratum+tcp://ltc.global.luxor.tech:700", "https://docs.luxor.tech/platform/mining/getting-started", "Use a registered Luxor subaccount and worker."),
        new("Luxor", "SC", "Blake2b", "stratum+tcp://sc.global.luxor.tech:700", "https://docs.luxor.tech/platform/mining/getting-started", "Use a registered Luxor subaccount and worker."),
        new("Luxor", "ZEC", "Equihash", "stratum+tcp://zec.global.luxor.tech:700", "https://docs.luxor.tech/platform/mining/getting-started", "Use a registered Luxor subaccount and worker."),

        // Litecoinpool.org — https://www.litecoinpool.org/help
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://eu.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://eu.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+ssl://eu.litecoinpool.org:3443", "https://www.litecoinpool.org/help", " TLS requires compatible miner firmware."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://us.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://us.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+ssl://us.litecoinpool.org:3443", "https://www.litecoinpool.org/help", " TLS requires compatible miner firmware."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://us2.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+tcp://us2.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "LTC", "Scrypt", "stratum+ssl://us2.litecoinpool.org:3443", "https://www.litecoinpool.org/help", " TLS requires compatible miner firmware."),

        // OCEAN — https://ocean.xyz/getstarted
        new("OCEAN", "BTC", "SHA-256", "stratum+tcp://mine.ocean.xyz:3334", "https://ocean.xyz/getstarted", "Worker must be your BTC payout address, optionally followed by .worker; not a pool account name."),

        // Solo CKPool — https://solo.ckpool.org/
        new("Solo CKPool", "BTC", "SHA-256", "stratum+tcp://stratum.ckpool.org:3333", "https://solo.ckpool.org/", "SOLO mining, not regular pooled rewards. Worker must be your BTC payout address."),

        // ----- Merged-mining coin overlays (canonical coin names, no paraphrasing).
        // These entries surface common ASIC overrides so the GUI/CLI can offer
        // them explicitly when a user is set up for the listed parent chain.

        // ViaBTC merged-mining coins
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.io:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Europe. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "NMC (via BTC)", "SHA-256", "stratum+tcp://btc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Europe. Merged NMC and FB rewards use BTC mining."),

        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.io:3333",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Europe. Merged NMC and FB rewards use BTC mining."),
        new("ViaBTC", "FB (via BTC)", "SHA-256", "stratum+tcp://btc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. Europe. Merged NMC and FB rewards use BTC mining."),

        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:3333",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),

        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:3333",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),

        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:3333",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),

        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:3333",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.io:443",   "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.cc:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:3333","https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.viabtc.top:443", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:3333", "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),
        new("ViaBTC", "DINGO (via LTC)", "Scrypt", "stratum+tcp://ltc.powhashing.com:443",  "https://support.viabtc.com/hc/en-us/articles/14367481714191-Mining-Pools-Information", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Europe. Merged DOGE, BELLS, PEP and DINGO rewards use LTC mining."),

        // Binance Pool merged-mining coins (BTC parent)
        new("Binance Pool", "ELA (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:8888", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "ELA is a merged reward: connects to BTC, not a separate ELA pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "ELA (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "ELA is a merged reward: connects to BTC, not a separate ELA pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "ELA (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:1800", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "ELA is a merged reward: connects to BTC, not a separate ELA pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "ELA (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "ELA is a merged reward: connects to BTC, not a separate ELA pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "ELA (via BTC)", "SHA-256", "stratum+tcp://bs.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "ELA is a merged reward: connects to BTC, not a separate ELA pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "FB (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:8888", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "FB (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "FB (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:1800", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "FB (via BTC)", "SHA-256", "stratum+tcp://sha256.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "FB (via BTC)", "SHA-256", "stratum+tcp://bs.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "FB is a merged reward: connects to BTC, not a separate FB pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "LKY (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "LKY (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "LKY (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "JKC (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "JKC is a merged reward: connects to LTC, not a separate JKC pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "JKC (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "JKC is a merged reward: connects to LTC, not a separate JKC pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "JKC (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "JKC is a merged reward: connects to LTC, not a separate JKC pool. Configure payout eligibility in your pool account. "),

        new("Binance Pool", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:3333", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:443", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. "),
        new("Binance Pool", "PEP (via LTC)", "Scrypt", "stratum+tcp://ltc.poolbinance.com:25", "https://www.binance.com/en-AU/support/faq/detail/32843190fc1c4329a4df024339efa8d8", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. "),

        // AntPool merged-mining coins
        new("AntPool", "NMC (via BTC)", "SHA-256", "stratum+tcp://ss.antpool.com:3333", "https://www.antpool.com/auth/v3/index/poolcoins", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged rewards: NMC, FB. "),
        new("AntPool", "NMC (via BTC)", "SHA-256", "stratum+tcp://ss.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged rewards: NMC, FB. "),
        new("AntPool", "NMC (via BTC)", "SHA-256", "stratum+tcp://ss.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "NMC is a merged reward: connects to BTC, not a separate NMC pool. Configure payout eligibility in your pool account. Merged rewards: NMC, FB. "),

        new("AntPool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888", "https://www.antpool.com/auth/v3/index/poolcoins", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        new("AntPool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888", "https://www.antpool.com/auth/v3/index/poolcoins", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "BELLS (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "BELLS is a merged reward: connects to LTC, not a separate BELLS pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        new("AntPool", "LKY (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888", "https://www.antpool.com/auth/v3/index/poolcoins", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "LKY (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "LKY (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "LKY is a merged reward: connects to LTC, not a separate LKY pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        new("AntPool", "PEP (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888", "https://www.antpool.com/auth/v3/index/poolcoins", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "PEP (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "PEP (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "PEP is a merged reward: connects to LTC, not a separate PEP pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        new("AntPool", "DINGO (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:8888", "https://www.antpool.com/auth/v3/index/poolcoins", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "DINGO (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:443",  "https://www.antpool.com/auth/v3/index/poolcoins", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),
        new("AntPool", "DINGO (via LTC)", "Scrypt", "stratum+tcp://stratum-ltc.antpool.com:25", "https://www.antpool.com/auth/v3/index/poolcoins", "DINGO is a merged reward: connects to LTC, not a separate DINGO pool. Configure payout eligibility in your pool account. Merged rewards: DOGE, BELLS, LKY, PEP, DINGO. "),

        // F2Pool merged-mining coins
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.f2pool.com:3335",  "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.f2pool.com:5200",  "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.f2pool.com:8888",  "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. "),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:3335", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. asia"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:5200", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. asia"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-asia.f2pool.com:8888", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. asia"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:3335",   "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. na"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:5200",   "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. na"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-na.f2pool.com:8888",   "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. na"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:3335", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. euro"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:5200", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. euro"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc-euro.f2pool.com:8888", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. euro"),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+ssl://ltcssl.f2pool.com:5201", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account.  TLS requires compatible miner firmware."),
        new("F2Pool", "DOGE (via LTC)", "Scrypt", "stratum+ssl://ltcssl.f2pool.com:5202", "https://f2pool.io/mining/support/", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account.  TLS requires compatible miner firmware."),

        // Luxor merged-mining coins
        new("Luxor", "DOGE (via LTC)", "Scrypt", "stratum+tcp://ltc.global.luxor.tech:700", "https://docs.luxor.tech/platform/mining/getting-started", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. Use a registered Luxor subaccount and worker."),

        // Litecoinpool.org merged-mining coins
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://eu.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://eu.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+ssl://eu.litecoinpool.org:3443", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account.  TLS requires compatible miner firmware."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://us.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://us.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+ssl://us.litecoinpool.org:3443", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account.  TLS requires compatible miner firmware."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://us2.litecoinpool.org:3333", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+tcp://us2.litecoinpool.org:8080", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account. LTC + DOGE merged mining. Use pool worker credentials, not account password."),
        new("Litecoinpool", "DOGE (via LTC)", "Scrypt", "stratum+ssl://us2.litecoinpool.org:3443", "https://www.litecoinpool.org/help", "DOGE is a merged reward: connects to LTC, not a separate DOGE pool. Configure payout eligibility in your pool account.  TLS requires compatible miner firmware."),
    });
}
