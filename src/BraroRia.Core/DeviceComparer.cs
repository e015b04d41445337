/*
 * Sorts Miner rows by a property named at construction, which is read by reflection on each
 * comparison. Missing values (null, non-finite numbers, blank or "—" text, or a negative
 * Temperature) always sort after present ones. Text compares by current culture, ignoring case.
 * Other values use IComparable. Ties fall back to IP order.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace BraroRia.Core;

public sealed class DeviceComparer : IComparer
{
    private readonly int sign;
    private string property;
    public DeviceComparer(string property, ListSortDirection direction)
    {
        this.property = property;
        // Only the main result is multiplied by sign. The missing-value rule and the IP tie-break
        // ignore the direction.
        sign = direction == ListSortDirection.Ascending ? 1 : -1;
    }
    public int Compare(object x, object y)
    {
        if (x is not Miner left || y is not Miner right)
            return 0;
        object leftValue = ValueOf(left), rightValue = ValueOf(right);
        bool leftMissing = IsMissing(leftValue), rightMissing = IsMissing(rightValue);
        // This returns before sign is applied, so missing values go last in both ascending and
        // descending order.
        if (leftMissing != rightMissing)
            return leftMissing ? 1 : -1;
        int result;
        if (leftValue is string leftText && rightValue is string rightText)
            result = StringComparer.CurrentCultureIgnoreCase.Compare(leftText, rightText);
        else
            result = leftValue is IComparable comparable ? comparable.CompareTo(rightValue) : 0;
        return result != 0 ? result * sign : left.IpSortKey.CompareTo(right.IpSortKey);
    }
    /// <summary>
    /// An unknown property name yields null for both rows, so every pair ties and the rows fall
    /// back to IP order.
    /// </summary>
    private object ValueOf(Miner miner) => typeof(Miner).GetProperty(property)?.GetValue(miner);
    private bool IsMissing(object value)
    {
        if (value is null || (value is double number && !double.IsFinite(number)) || (value is string text && (string.IsNullOrWhiteSpace(text) || text == "—")))
            return true;
        // Temperature -1 is the unread default in Miner.
        return property == "Temperature" && value is int degrees && degrees < 0;
    }
}
