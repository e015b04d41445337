/*
 * Defines the log kinds and the async contract for reading a miner's log by IP.
 */
namespace BraroRia.Diagnostics;

public enum MinerLogKind { Current, History, Imported }

public interface IMinerLogClient
{
    Task<MinerLogSnapshot> ReadAsync(string ip, MinerLogKind kind, CancellationToken cancellationToken);
}
