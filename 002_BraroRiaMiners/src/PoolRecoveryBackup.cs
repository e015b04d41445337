using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using BraroRia.Core;

namespace BraroRia.Miners;

/// <summary>Saved pool configuration for one hardware MAC address.</summary>
public sealed record PoolRecoveryBackup(string Mac, string Brand, string Model, string PreviousIp, DateTimeOffset SavedAt, JsonObject Configuration);
