/*
 * Classifies a miner's selected log lines into findings and renders them as plain-text reports.
 * Analyze first routes by model name, either to other analyzers or to a generic manual-review
 * finding. Otherwise it runs each regex rule in the Rules table over the selected lines, records
 * every matched line number, adds model-gated fault-code findings, and gathers the remaining
 * error-like lines into a catch-all finding. Summary turns findings into a short prioritized list
 * of at most five bullets. Explain prepends that summary and the snapshot header to a detailed
 * per-finding report with evidence lines. Every member is static, and the only shared state is the
 * read-only rule table.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

/// <summary>Conservative diagnosis from supported public fault-code meanings.</summary>
public static class LogDiagnosis
{
    /// <summary>
    /// Printed in the heading line of Explain's detailed report.
    /// </summary>
    public const string RuleVersion = "1.4 — verified miner log evidence rules";
    /// <summary>
    /// Alternation for cooling-water temperature below the permitted range. The same text appears
    /// inline in the waterlow rule and in the heat/sensor exclusion inside Analyze.
    /// </summary>
    private const string LowWater = "water temperature is too low|too low water temperature|ERROR_TEMP_TOO_LOW|stop_mining.*low min temp";
    /// <summary>
    /// Alternation for lost or insufficient coolant flow. The same text appears inline in the
    /// waterflow rule and in the heat/sensor exclusion inside Analyze.
    /// </summary>
    private const string NoWaterFlow = "water is not flowing|(?:water|coolant) flow.*(?:too low|lost|fail|error|insufficient)|no (?:water|coolant) flow";

    /// <summary>
    /// Key selects the category text in Summary and the special handling in Analyze. Pattern picks
    /// the hit lines. Hardware marks a finding as actionable unless it later recovers. Success is
    /// an optional pattern that marks recovery only when it matches a line numbered after the last
    /// hit.
    /// </summary>
    private sealed record Rule(
        string Key,
        string Pattern,
        string Title,
        string Explanation,
        string Action,
        bool Hardware = false,
        string? Success = null);

    /// <summary>
    /// Evaluated in array order, so findings come out in this order until Summary re-sorts them.
    /// One line may match several rules; coverage only keeps a line out of the final catch-all. In
    /// boardcontrol the negative lookahead leaves "PIC_read_iic" lines to the communication rule.
    /// The "empty" rule matches only when nothing but quotes or spaces follows "--" up to the end
    /// of the line.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new("fan",
            @"ERROR_FAN_LOST|fatal error:.*fan.*(?:lost|low)|fan (?:lost|speed (?:too )?low)|fan.*(?:check failed|not detected)",
            "Fan protection reported",
            "The miner reported missing or insufficient fan feedback. This can involve a fan, its cable, or the controller; the log alone cannot identify a damaged part.",
            "Keep mining stopped if fan protection is active. Check ventilation and arrange a powered-off fan/cable inspection. Do not bypass fan protection.",
            Hardware: true,
            Success: @"check_fan_speed ok|fan check (?:ok|passed)"),
            // "Select overheat fan, Temp15:33 6013 cool tmp (12814)-chip_temp_min(,32768)" is heat-management activity during a normal start, so only
            // genuine overheat/shutdown/failure entries are hardware evidence.
        new("heat",
            @"ERROR_TEMP_TOO_HIGH|over.?temp(?:erature)? (?:protection|error)|temperature.*(?:too high|over limit)|fatal.*temp|high temp.*(?:stop|shutdown)",
            "Temperature protection reported",
            "A temperature protection event is recorded. Airflow, ambient heat, sensor readings, or cooling problems can cause this; it does not prove a failed hashboard.",
            "Let the miner cool and check unobstructed airflow. Do not repeatedly restart or bypass temperature protection. Seek a technician if it repeats.",
            Hardware: true),
        // Real Hydro logs can say "stop_mining cause=9(sensor error)" during a water-temperature protection. Keep those
        // cooling entries on the cooling rules so the same protection is not reported as a temperature-sensor fault too.
        new("sensor",
            @"ERROR_TEMP_SENSOR|ERROR_TEMP_LOST|(?:temp(?:erature)?|thermal) sensor.*(?:fail|error|lost)|read.*temp.*(?:fail|error)|fail(?:ed)? to read.*temp",
            "Temperature sensor communication problem",
            "The log reports a sensor reading failure. A sensor, connection, controller, or board may be involved.",
            "Save this log. Have a technician inspect connections with power isolated; do not mine without reliable temperature protection.",
            Hardware: true),
        // "stop_mining cause=security reason=Check ASIC NUM Fail" is emitted by the controller, not a PSU LED fault.
        new("power",
            @"ERROR_POWER_LOST|power (?:check|initialization|init) fail|(?:PSU|power supply).*(?:fail|fault|error)|(?:voltage|power).*(?:not qualified|out of range)",
            "Power-related fault reported",
            "A power or voltage fault signature appears. Supply input, connections, the PSU, controller, or load may be involved; this is not a PSU failure confirmation.",
            "Check the facility supply rating and external connections safely. Keep the miner stopped if power protection persists. Never open an energized PSU; use a qualified technician.",
            Hardware: true,
            Success: @"power voltage qualified|power check (?:ok|passed)"),
        new("board",
            @"(?:hashboard|hash board|chain).*(?:not found|missing|communication fail)|(?:find|detect|found)\s+0\s+(?:asic|chip)|(?:asic|chip)\s*(?:num|count)\s*[:=]\s*0\b",
            "Chip or board detection needs checking",
            "The log reports a chip/board detection problem. Cable, power, controller, firmware, or board faults are possible. Chain labels below are exactly as the firmware reports them; they are not a confirmed physical board number.",
            "Save the evidence for a technician. Compare with the miner dashboard. Any cable/board inspection requires the miner to be powered off and isolated.",
            Hardware: true),
        new("boarddata",
            @"EEPROM.*(?:fail|error)|(?:EEPROM|board data).*CRC.*(?:fail|error|mismatch)",
            "Stored hardware data could not be verified",
            "The firmware reported an EEPROM/data integrity error. It does not by itself establish a missing board or identify a damaged physical board.",
            "Give the exact entries to a technician to check stored hardware data and related communication. Do not overwrite board data or reset firmware based only on this summary.",
            Hardware: true),
        new("boardcontrol",
            @"PIC(?!_read_iic).*(?:fail|error)",
            "Board-controller warning",
            "A PIC/controller-related failure was recorded. This does not by itself show that a hashboard is missing or permanently damaged.",
            "Have a technician review the exact controller error and related power/communication entries before replacing components.",
            Hardware: true),
        new("chipconfig",
            @"chain.*asic.*check pll config err",
            "Chip configuration warning",
            "A chip configuration check failed on a reported chain. This can involve communication, startup configuration or hardware, and is not proof that a board is damaged.",
            "Compare the latest dashboard and current log. Give repeated entries to a technician; any internal inspection requires power isolation.",
            Hardware: true),
        new("communication",
            @"pic_read_iic:.*failed|\biic (?:write|read) failed",
            "Internal communication warning",
            "The miner could not complete an internal IIC read/write. The entry alone does not identify the failed part; compare it with temperature and board messages.",
            "Save the related entries for a technician. Do not replace a PSU or hashboard based on this communication entry alone.",
            Hardware: true),

        new("waterlow",
            @"water temperature is too low|too low water temperature|ERROR_TEMP_TOO_LOW|stop_mining.*low min temp",
            "Hydro cooling-water temperature too low",
            "The Hydro firmware reported water-temperature protection below its permitted startup range. Sensor-read problems can also make readings unreliable. A protective hashboard power-off is not proof of a failed PSU.",
            "Have the cooling-system operator check circulation and inlet temperature against this model's manual, and check any sensor-read warnings. Do not bypass protection or repeatedly restart.",
            Hardware: true),
        new("waterflow",
            @"water is not flowing|(?:water|coolant) flow.*(?:too low|lost|fail|error|insufficient)|no (?:water|coolant) flow",
            "Hydro coolant-flow protection",
            "The Hydro log reports missing or insufficient coolant flow. Cooling-system operation or flow sensing needs checking; overheating is not inferred solely from an error-code name.",
            "Keep mining stopped while flow protection is active. Have the cooling operator check the cooling loop and flow sensing against the model's manual. Do not bypass protection.",
            Hardware: true),


        new("pool",
            @"stratum.*(?:connection failed|connect failed|connection timed out|authentication failed)|pool.*(?:authentication failed|authorization failed)|unauthori[sz]ed worker|socket connect failed",
            "Pool connection or account problem",
            "The miner could not connect to or authorize with a pool in these entries. This is not evidence of hashboard damage.",
            "Check the active pool address, coin/algorithm, account.worker, DNS and Internet connection. An unused backup pool may fail while the active pool still mines."),
        new("empty",
            @"invalid URL\s*--\s*['"" ]*(?:['"" ]|$)$",
            "An empty pool address was reported",
            "An empty URL appears in the log. It may be an unused backup slot; it does not prove the active pool is wrong.",
            "Check which pool is active in the dashboard. Only correct a slot you intend to use."),
        new("api",
            @"parse_recv_buf error|api: input inva(?:li|il)d param|invalid.*(?:api|command).*(?:format|param)",
            "API command-format warnings",
            "A client sent a command the miner API could not parse. Scanning or monitoring software using a different API format can cause this. It is not a hardware damage signature.",
            "Check client/firmware compatibility and avoid running multiple incompatible monitoring tools. Share these entries with support if repeated."),
        new("bind",
            @"(?:port|socket).*bind failed|address already in use",
            "Local miner service could not bind a port",
            "A service reported a port conflict or startup timing problem. The log does not establish a hardware fault.",
            "Check whether the dashboard and mining have recovered. Save logs before considering one controlled restart. Do not factory-reset based on this message alone.")
    ];
    /// <summary>
    /// These model-name checks drive routing here and the wording in Summary and Explain. Some test
    /// a prefix and others a substring, all case-insensitive.
    /// </summary>
    private static bool IsWhatsMiner(MinerLogSnapshot snapshot) => snapshot.Model.Contains("WhatsMiner", StringComparison.OrdinalIgnoreCase);
    private static bool IsGoldshell(MinerLogSnapshot snapshot) => snapshot.Model.StartsWith("Goldshell-", StringComparison.OrdinalIgnoreCase);
    private static bool IsIPollo(MinerLogSnapshot snapshot) => snapshot.Model.StartsWith("iPollo", StringComparison.OrdinalIgnoreCase);
    private static bool IsIceRiver(MinerLogSnapshot snapshot) => snapshot.Model.StartsWith("IceRiver", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Whole-word, case-insensitive test, so "X Hyd" and "Y Hydro" match but "Hydrox" does not. It
    /// gates the water rules, the heat/sensor exclusion, alternative heat wording and the
    /// fault-code block.
    /// </summary>
    private static bool IsHydro(MinerLogSnapshot snapshot) => Match(snapshot.Model, @"\bHyd(?:ro)?\b");
    /// <summary>
    /// All rule matching goes through here: case-insensitive, culture-invariant, with a 100 ms
    /// timeout. On timeout Regex.IsMatch throws RegexMatchTimeoutException, which propagates to the
    /// caller.
    /// </summary>
    private static bool Match(string input, [System.Diagnostics.CodeAnalysis.StringSyntax(System.Diagnostics.CodeAnalysis.StringSyntaxAttribute.Regex)] string pattern) =>
        Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Extracts the digits after "chain" and any mix of '=', '[', space or ':'. For example
    /// "chain[2] find 0 asic" gives "2" and "Chain = 7" gives "7". Returns null when no such label
    /// exists.
    /// </summary>
    private static string? Chain(string text)
    {
        var m = Regex.Match(text, @"\bchain\s*[=\[ :]+(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
    private static bool BoardRecovered(LogLine hit, IReadOnlyList<LogLine> lines)
    {
        var chain = Chain(hit.Text);
        // Require evidence on the same reported chain so another board's zero result is not suppressed.
        return chain is not null &&
            Match(hit.Text, @"(?:find|detect|found)\s+0\s+(?:asic|chip)|(?:asic|chip)\s*(?:num|count)\s*[:=]\s*0\b") &&
            lines.Any(l => l.Number > hit.Number && Chain(l.Text) == chain &&
                Match(l.Text, @"(?:find|detect|found)\s+[1-9]\d*\s+(?:asic|chip)"));
    }
    /// <summary>
    /// Prefers the chain label; otherwise "hash board 3" becomes "hashboard 3". Null results are
    /// dropped in Analyze by OfType&lt;string&gt;.
    /// </summary>
    private static string? BoardLabel(string text)
    {
        var chain = Chain(text);
        if (chain is not null) return $"chain {chain}";
        var m = Regex.Match(text, @"\bhash\s*board\s*[=\[ :]*(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? $"hashboard {m.Groups[1].Value}" : null;
    }

    /// <summary>
    /// The date argument is passed to snapshot.Select, which decides the lines considered. The
    /// model checks run in sequence, so a name matching two of them takes the first branch.
    /// </summary>
    public static IReadOnlyList<LogFinding> Analyze(MinerLogSnapshot snapshot, string? date = null)
    {
        if (IsWhatsMiner(snapshot)) return WhatsMinerDiagnosis.Analyze(snapshot, date);
        if (IsGoldshell(snapshot)) return GoldshellDiagnosis.Analyze(snapshot, date);
        // Returns one non-hardware finding whatever the content, with an occurrence count of 1.
        // Its evidence is the last three selected lines.
        if (IsIPollo(snapshot)) return [new("iPollo log requires firmware-specific review",
            "The dashboard log was read successfully. This firmware uses coded events and kernel messages; their meanings have not been validated as component fault diagnoses.",
            "Compare current dashboard readings and give these logs to iPollo support or a technician. Do not replace a fan, PSU or hashboard based on an unexplained numeric code.",
            false, false, 1, Evidence: snapshot.Select(date).TakeLast(3).ToArray())];
        if (IsIceRiver(snapshot))
        {
            // Keeps only lines containing error, failed, failure, fatal or warning as whole words.
            // With none, the result is an empty list, so no finding is shown.
            var raw = snapshot.Select(date).Where(l => Match(l.Text, @"\b(?:error|failed|failure|fatal|warning)\b")).ToArray();
            return raw.Length == 0 ? [] : [new("IceRiver entries need manual review",
                "A hardware-validated log diagnosis is not yet available for this IceRiver firmware. Error words do not identify a damaged component.",
                "Share the original entries with the manufacturer or a technician; do not use other brands' numeric fault-code meanings.",
                false, false, raw.Length, Evidence: raw.TakeLast(5).ToArray())];
        }
        var lines = snapshot.Select(date);
        var findings = new List<LogFinding>();
        // Line numbers claimed by any rule or fault code. The catch-all at the end skips these so
        // the same entry is not reported twice.
        var covered = new HashSet<int>();
        foreach (var rule in Rules)
        {
            // Beyond the pattern, three filters apply. The water rules run only when IsHydro
            // matches. On such models, heat and sensor skip lines with water wording so one
            // cooling protection is not reported again. Board and boardcontrol skip
            // temperature-read failures, so "PIC failed to read temp" counts only as a sensor
            // finding.
            var hits = lines.Where(l => Match(l.Text, rule.Pattern) &&
                (rule.Key is not ("waterlow" or "waterflow") || IsHydro(snapshot)) &&
                (rule.Key is not ("sensor" or "heat") || !IsHydro(snapshot) || !Match(l.Text, @"water temperature is too low|too low water temperature|ERROR_TEMP_TOO_LOW|stop_mining.*low min temp|water is not flowing|(?:water|coolant) flow.*(?:too low|lost|fail|error|insufficient)|no (?:water|coolant) flow")) &&
                (rule.Key is not ("board" or "boardcontrol") || !Match(l.Text, @"fail(?:ed)? to read.*temp"))).ToArray();
            if (hits.Length == 0) continue;
            // Hits are marked covered even if the rule later resolves as recovered.
            foreach (var hit in hits) covered.Add(hit.Number);
            var success = rule.Success is not null && lines.Any(l => l.Number > hits[^1].Number && Match(l.Text, rule.Success));
            // The board rule has no Success pattern, so recovery is decided instead by every hit
            // recovering on its own chain. A single unlabeled or unrecovered hit keeps the finding
            // active.
            if (rule.Key == "board") success = hits.All(h => BoardRecovered(h, lines));
            // Parts are collected only for board-like rules. Board drops recovered hits so only
            // unresolved chains are named. Labels are deduplicated and sorted as strings, so
            // "chain 10" comes before "chain 2".
            var parts = rule.Key is "board" or "sensor" or "chipconfig" or "boarddata" or "boardcontrol"
                ? hits.Where(h => rule.Key != "board" || !BoardRecovered(h, lines)).Select(h => BoardLabel(h.Text)).OfType<string>().Distinct().OrderBy(s => s).ToArray()
                : Array.Empty<string>();
            // On water-cooled models the heat action points to coolant checks instead of airflow.
            var action = rule.Key == "heat" && IsHydro(snapshot)
                ? "Keep mining stopped while temperature protection is active. Have the cooling operator check coolant circulation and inlet/outlet temperatures against this model's manual. Do not bypass protection."
                : rule.Action;
            // Occurrences counts all hits, but only the last five are kept as evidence.
            findings.Add(new LogFinding(rule.Title, rule.Explanation, action, rule.Hardware, success,
                hits.Length, hits.TakeLast(5).ToArray(), rule.Key, parts));
        }
        // Fault-code values below are model-qualified because levels such as P:1 differ by Antminer family.
        if (snapshot.Model.Contains("S19", StringComparison.OrdinalIgnoreCase) &&
            snapshot.Model.Contains("XP", StringComparison.OrdinalIgnoreCase) && !IsHydro(snapshot))
        {
            // The model gate above requires both substrings and excludes water-cooled models. The
            // codes are matched as whole tokens, so "V:10" does not count as V:1. J:6 maps to the
            // sensor key, and these findings never carry a later success.
            foreach (var (code, meaning) in new[] { ("V:1", "Power protection"), ("F:1", "Fan protection"),
                ("P:1", "Temperature protection"), ("J:6", "Temperature sensor problem") })
            {
                var hits = lines.Where(l => Match(l.Text, @"\b" + Regex.Escape(code) + @"\b")).ToArray();
                if (hits.Length == 0) continue;
                foreach (var hit in hits) covered.Add(hit.Number);
                findings.Add(new($"S19 XP: {meaning}", $"The model-specific fault code {code} is recorded. It identifies a protection category, not a confirmed damaged component.",
                    "Preserve this log and consult the model-specific Bitmain guide or a qualified technician.",
                    Hardware: true, false, hits.Length, hits.TakeLast(5).ToArray(),
                    code switch { "V:1" => "power", "F:1" => "fan", "P:1" => "heat", _ => "sensor" }));
            }
        }

        // Unmatched actual failures are kept, but known non-fault summaries are not.
        var unknown = lines.Where(l => !covered.Contains(l.Number) &&
            Match(l.Text, @"\blevel=(?:error|fatal)\b|\bfatal error\b|\bERROR_[A-Z_]+\b") &&
            !Match(l.Text, @"failed (?:cnt|count)\s*=\s*0|\b0 errors\b")).ToArray();
        // The catch-all takes uncovered lines with level=error/fatal, "fatal error" or an ERROR_
        // code. It excludes zero-count summaries such as "failed cnt = 0" or "0 errors". It is
        // non-hardware and shows the last five matches.
        if (unknown.Length > 0)
            findings.Add(new("Other errors need review", "These error entries do not match a supported diagnostic rule. No component failure has been inferred from them.",
                "Share the evidence with support or a technician. Do not replace parts or reset firmware based only on an unclassified entry.",
                false, false, unknown.Length, Evidence: unknown.TakeLast(5).ToArray()));
        return findings;
    }

    /// <summary>
    /// Public entry that analyzes and then renders. Explain calls the private overload with
    /// findings it already has, so the analysis is not repeated.
    /// </summary>
    public static string Summary(MinerLogSnapshot snapshot, string? date = null) => Summary(snapshot, Analyze(snapshot, date));
    private static string Summary(MinerLogSnapshot snapshot, IReadOnlyList<LogFinding> findings)
    {
        var sb = new StringBuilder("QUICK SUMMARY — WHAT NEEDS CHECKING\n");
        // The scope line depends on whether the snapshot is the current log or a past/imported
        // one.
        sb.AppendLine(snapshot.Kind == MinerLogKind.Current
            ? "Based on this current log; a recorded problem may already have cleared."
            : "Past/imported log only — this does not tell us what is wrong right now.");
        // Unresolved hardware findings. They choose both the result line and the closing "Next"
        // advice.
        var actionable = findings.Where(f => f.Hardware && !f.LaterSuccess).ToArray();
        // The first matching case wins: model-specific notes, then unresolved hardware, then a
        // finding keyed "unknown", then any finding, and finally the all-clear line.
        sb.AppendLine(IsIPollo(snapshot) ? "Result: logs are available, but the cause of any mining problem cannot yet be determined from these iPollo codes."
            : IsIceRiver(snapshot) ? "Result: automatic fault diagnosis is not yet validated for this IceRiver firmware. Log reading and diagnosis are separate checks."
            : actionable.Length > 0 ? "Result: the log records a protection or hardware warning that needs checking."
            : findings.Any(f => f.Key == "unknown") ? "Result: some errors need review; the cause is not clear yet."
            : findings.Count > 0 ? "Result: recorded warnings need checking; no failed part has been identified."
            : "Result: no clear hardware fault found in these entries.");
        // Ranks are water findings -1, unresolved hardware 0, "unknown" 1, and everything else 2.
        // A recovered fan finding therefore ranks 2. OrderBy is stable, so rule order is kept
        // within a rank.
        var ordered = findings.OrderBy(f => f.Key is "waterlow" or "waterflow" ? -1 : f.Hardware && !f.LaterSuccess ? 0 : f.Key == "unknown" ? 1 : 2);
        foreach (var f in ordered.Take(5))
        {
            if (f.LaterSuccess)
            {
                // A recovered finding gets a recovery bullet instead of its problem text.
                sb.AppendLine("• " + f.Key switch
                {
                    "fan" => "Fans: an earlier warning was followed by a passed fan check.",
                    "power" => "Power: an earlier warning was followed by a passed power check.",
                    "board" => "Hashboards: an earlier chip-detection warning was followed by successful detection.",
                    _ => "An earlier warning was followed by a successful check."
                });
                continue;
            }
            // Covers more keys than the Rules table defines. Any other key, including null, falls
            // to the default "cause unclear" text. Parts are appended only where the finding has
            // at least one label.
            sb.AppendLine("• " + f.Key switch
            {
                "power" => "Power: a power/voltage problem was recorded. Have the supply, PSU and connections checked; PSU failure is not confirmed.",
                "fan" => "Fans: a fan was reported missing or too slow. Check the fan and its cable; replacement is not confirmed yet.",
                "heat" => IsHydro(snapshot) ? "Water cooling: temperature protection was reported. Have coolant flow and temperatures checked before running again."
                    : "Cooling: the miner reported overheating. Let it cool and check airflow before running it again.",
                "waterlow" => "Cooling water: the miner reported water too cold for startup. Have the cooling loop and inlet temperature checked. Sensor-read errors may also affect the reading.",
                "waterflow" => "Cooling water: the miner reported missing or insufficient flow. Have the cooling loop and flow sensing checked; do not bypass protection.",
                "sensor" => "Temperature reading: a sensor could not be read" + ((f.Parts?.Count > 0) ? " on reported " + string.Join(", ", f.Parts) : "") + ". Have its connection and board checked; damage is not confirmed.",
                "communication" => "Internal connection: the miner could not read or write to a component. A technician needs to check related entries; the failed part is not identified.",
                "coolingload" => "Cooling: the fans were working at a high setting. Check room temperature and airflow; this is not a fan-failure message.",
                "boot" => "Startup: the controller recorded system warnings. Compare the latest dashboard before treating them as a failed mining part.",
                "web" => "Dashboard connection: a log-page response was interrupted, possibly by a closed or timed-out request. This does not identify a hardware fault.",
                "powercontrol" => "Power control: a voltage-setting command failed" + ((f.Parts?.Count > 0) ? " on reported " + string.Join(", ", f.Parts) : "") + ". Check current operation; this does not confirm a failed PSU.",
                "initialization" => "Startup: control/setup failed" + ((f.Parts?.Count > 0) ? " on reported " + string.Join(", ", f.Parts) : "") + ". Check whether the miner recovered before deciding on a repair.",
                "hasherrors" => "Mining calculations: hardware-error or chip-check entries were recorded. Check current error counts and cooling; no damaged board is confirmed.",
                "boarddata" => "Hardware information: stored board data could not be verified. Have a technician check it; this does not mean a board is missing or damaged.",
                "boardcontrol" => "Board control: a controller warning was recorded. Have the connections and related entries checked before replacing parts.",
                "chipconfig" => "Hashboard chip setup: configuration checks failed" + ((f.Parts?.Count > 0) ? " on reported " + string.Join(", ", f.Parts) : "") + ". Compare current status with these entries before deciding on a repair.",
                "board" => (f.Parts?.Count > 0 ? "Hashboards: check the board(s) reported as " + string.Join(", ", f.Parts) + "." : "Hashboards: a board or its chips could not be detected; the log does not identify which physical board.") + " Its cable or power connection may also be the cause.",
                "pool" => "Pool connection: check the active pool address, worker account and Internet connection.",
                "empty" => "Pool setup: an empty address was recorded. It may simply be an unused backup pool.",
                "api" => "Monitoring software: some commands were not understood by the miner. Check app/firmware compatibility.",
                "bind" => "Miner software: a service could not open a port. Check whether the dashboard has recovered.",
                _ => "Cause unclear: share the detailed errors below with your technician; no failed part has been identified."
            });
        }
        // Counts by enumerating the sorted sequence again. This is more than five findings in
        // total, not the bullets shown.
        if (ordered.Count() > 5) sb.AppendLine("• More recorded warnings are explained below.");
        // Model notes are added after the bullets, whatever the findings.
        if (IsWhatsMiner(snapshot)) sb.AppendLine("WhatsMiner messages use their own rules; Antminer fault-code meanings are not assumed.");
        if (IsGoldshell(snapshot)) sb.AppendLine("Goldshell C labels are controller/channel labels as reported; they are not verified physical board numbers.");
        // No findings gives dashboard advice, any unresolved hardware gives the
        // save-and-don't-restart advice, and anything else gives the general check.
        if (findings.Count == 0) sb.AppendLine("Next: check the dashboard if the miner still behaves abnormally; logs cannot prove every part is healthy.");
        else if (actionable.Length > 0) sb.AppendLine("Next: save this log for a technician. Do not keep restarting through fan, heat or power protection.");
        else sb.AppendLine("Next: check the dashboard and the items above before deciding on a repair.");
        // The chain-label caution appears only when an unresolved board finding named at least one
        // label.
        if (findings.Any(f => f.Key == "board" && !f.LaterSuccess && f.Parts?.Count > 0))
            sb.AppendLine("Board labels are copied from the miner. For example, chain 0 is not automatically physical board 1.");
        sb.AppendLine("A log warning alone does not prove a part needs replacing.\n");
        return sb.ToString();
    }

    /// <summary>
    /// The output order is summary, snapshot header, the body built here passed through Protect
    /// when mask is set, then a model-specific source note. Only the body goes through Protect.
    /// </summary>
    public static string Explain(MinerLogSnapshot snapshot, bool mask, string? date = null)
    {
        var lines = snapshot.Select(date);
        // Analyze calls snapshot.Select with the same date, so the findings and the lines listed
        // here come from the same selection.
        var findings = Analyze(snapshot, date);
        var sb = new StringBuilder();
        sb.AppendLine($"OFFLINE EXPLANATION — {RuleVersion}");
        sb.AppendLine(snapshot.Kind == MinerLogKind.Current
            ? "Scope: entries in the miner's current log; recorded events may already have recovered."
            : "Scope: historical/imported evidence. These entries do NOT establish the miner's current condition.");
        sb.AppendLine("This is log interpretation, not a physical repair diagnosis. A missing chip or chain does not prove a damaged board.\n");

        // Counts categories, not entries. Three unresolved hardware findings give "3 …
        // category(s)" whatever their hit counts.
        int hardware = findings.Count(f => f.Hardware && !f.LaterSuccess);
        sb.AppendLine(IsIPollo(snapshot) ? "No hardware-health conclusion is available: iPollo fault-code meanings have not been validated for this firmware." : IsIceRiver(snapshot) ? "No hardware-health conclusion is available: IceRiver diagnostic rules still require successful hardware log validation." : hardware == 0
            ? "No unresolved hardware fault signature recognized in this selection. This does not prove all components are healthy."
            : $"{hardware} protection, communication or hardware-related category(s) need review; damaged components are not confirmed.");

        // Do not summarize chip-detection counts: their expected values are model- and firmware-specific.
        var chainCounts = lines.Where(l => !IsIPollo(snapshot) && Match(l.Text, @"(?:find|detect|found)\s+[1-9]\d*\s+(?:asic|chip)"))
            .GroupBy(l => Chain(l.Text)).Where(g => g.Key is not null).Select(g => g.Last()).ToArray();
        if (chainCounts.Length > 0)
        {
            sb.AppendLine("\nPositive chip-detection evidence (expected chip counts vary by model):");
            foreach (var l in chainCounts) sb.AppendLine($"  Line {l.Number}: {l.Text}");
        }
        // Shows only the latest passed fan check, independent of whether a fan finding exists.
        var fanOk = lines.LastOrDefault(l => !IsIPollo(snapshot) && Match(l.Text, @"check_fan_speed ok|fan check (?:ok|passed)"));
        if (fanOk is not null) sb.AppendLine($"\nPassed fan check recorded, line {fanOk.Number}: {fanOk.Text}");

        if (IsIPollo(snapshot)) sb.AppendLine("iPollo Running Log timestamps are seconds since boot. Error Log epoch dates are interpreted as UTC; the miner clock may be wrong. Error Log is not a complete history archive.");
        // Lines with a parsed full timestamp feed the clock warning and the recorded range below.
        var timed = lines.Where(l => l.MinerTime is not null).ToArray();
        // Lines with only month/day get a separate notice and are left out of the range.
        if (lines.Any(l => l.PartialDate is not null))
            sb.AppendLine("\nSome timestamps contain only month/day (and time). Their year and timezone are not known; date filters keep them separate from full dates.");
        // A year before 2009 is reported as a likely default clock, not as a real event date.
        if (timed.Any(l => l.MinerTime!.Value.Year < 2009))
            sb.AppendLine("\nSome entries have a default/pre-2009 clock date. Verify the miner clock before using these dates as a repair timeline.");
        // Invariant formatting keeps the range text the same under any current culture.
        if (timed.Length == 0)
            sb.AppendLine("\nNo supported full timestamps found. No dates have been invented.");
        else sb.AppendLine(FormattableString.Invariant($"\nRecorded timestamps: {timed.Min(l => l.MinerTime):yyyy-MM-dd HH:mm:ss} to {timed.Max(l => l.MinerTime):yyyy-MM-dd HH:mm:ss}. Miner clock/timezone may differ from your computer."));

        // Lists every finding, not just the five bullets, using the evidence each finding carries.
        foreach (var f in findings)
        {
            sb.AppendLine($"\n{f.Title} — {f.Occurrences} entry(s){(f.LaterSuccess ? "; later success recorded" : "; recorded evidence")}");
            sb.AppendLine(f.Explanation);
            if (f.LaterSuccess) sb.AppendLine("A later successful check appears in this log; verify the dashboard before treating the earlier event as active.");
            sb.AppendLine("Next: " + f.Action);
            foreach (var e in f.Evidence) sb.AppendLine($"  Line {e.Number}: {e.Text}");
        }
        // The advice switches between cooling water and airflow through the same IsHydro test used
        // elsewhere.
        sb.AppendLine("\nSafe next step: save the log before any restart. Check dashboard status, active pool and " + (IsHydro(snapshot) ? "the cooling-water system" : "airflow") + ". Only consider a single controlled restart for a software-only issue after checking protection events. This page never restarts or changes a miner.");
        // The source note is chosen by the same model checks in the same order as in Analyze's
        // routing.
        return Summary(snapshot, findings) + snapshot.Header(mask, date) + MinerLogSnapshot.Protect(sb.ToString(), mask) +
            (IsIPollo(snapshot) ? "\nSource verification: iPollo V2 v8.136.160 dashboard Running Log and Error Log read methods. No claim of universal iPollo firmware support or validated numeric fault-code meanings.\n"
                : IsIceRiver(snapshot) ? "\nIceRiver read routes are documented by the connected controller web assets. Successful live log data and firmware-specific diagnostic rules remain unverified.\n"
                : IsGoldshell(snapshot) ? "\nSource verification: the connected Goldshell-ARI31 2.2.3 dashboard's own read-only debug routes and returned log messages. No claim of universal Goldshell firmware support.\n"
                : IsWhatsMiner(snapshot) ? "\nProtocol reference: https://support.whatsminer.com/en-US/article/489\nLuCI field layouts verified on H616 / 20241224.11.REL; no claim of universal firmware support.\n"
                : "\nSources: https://docs.bitmain.com/en/antminer/CONTENTS.html\nhttps://support.bitmain.com/hc/en-us/articles/360024172333-Hashrate-showing-ZERO\nhttps://support.bitmain.com/hc/en-us/articles/10845468564633-S19-XP-log-diagnosis-and-processing-methods\n" +
                  (IsHydro(snapshot) ? "https://support.bitmain.com/hc/en-us/articles/18230427180185-Troubleshooting-for-Hydro\n" : ""));
    }
}
