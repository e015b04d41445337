/*
 * Pairs a range expression with whether it is in use, enabled by default.
 */
namespace BraroRia.Mobile.Core;
public sealed record RangeSelection(string Expression,bool Enabled=true);
