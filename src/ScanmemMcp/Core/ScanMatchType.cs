namespace ScanmemMcp.Core;

/// <summary>
/// The comparisons a scan applies. EqualTo, NotEqualTo, GreaterThan, LessThan, IncreasedBy and
/// DecreasedBy need a value; the others take none.
/// </summary>
public enum ScanMatchType
{
    Any,
    EqualTo,
    NotEqualTo,
    GreaterThan,
    LessThan,
    Changed,
    NotChanged,
    Increased,
    Decreased,
    IncreasedBy,
    DecreasedBy,
}
