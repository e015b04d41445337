/*
 * Immutable record pairing a miner brand and IP with login credentials.
 */
using System.Net;
namespace BraroRia.Mobile.Core;
public sealed record MinerLoginOverride(string Brand, string Ip, NetworkCredential Credential);
