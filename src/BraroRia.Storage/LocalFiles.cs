/*
 * Writes miners to a CSV file: a fixed header row, then one row per miner, with every cell passed
 * through CsvCell.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BraroRia.Core;

namespace BraroRia.Storage;

public static class LocalFiles
{
    /// <summary>
    /// Quotes every cell and doubles inner quotes; a value starting with =, +, -, @, tab, CR or LF
    /// gets a leading apostrophe, so =1 becomes "'=1".
    /// </summary>
    public static string CsvCell(string value) => "\"" + (value.Length > 0 && "=+-@\t\r\n".Contains(value[0]) ? "'" : "") + value.Replace("\"", "\"\"") + "\"";
    public static void ExportCsv(string path, IEnumerable<Miner> miners)
    {
        var rows = new List<string> { "IP,Miner name,Model,Algorithm,Worker,Hashrate TH/s,Average TH/s,Maximum reported temperature C,Uptime,Serial,MAC,Firmware,Pool 1,Pool 2,Pool 3,Fans,Last reading,Identity status" };
        // Values must follow the header's column order.
        rows.AddRange(miners.Select(m => string.Join(",", new[] { m.Ip, m.Name, m.Model, m.Algorithm, m.Worker, m.HashrateDisplay, m.AverageHashrateDisplay, m.TemperatureDisplay, m.Uptime, m.Serial, m.Mac, m.Firmware, m.Pool1, m.Pool2, m.Pool3, m.Fans, m.LastRead.ToString("O", CultureInfo.InvariantCulture), m.IdentityStatus }.Select(CsvCell))));
        // Writes UTF-8 with a byte order mark.
        File.WriteAllLines(path, rows, new UTF8Encoding(true));
    }
}
