namespace ScanmemMcp.Core;

/// <summary>
/// One match: its address in the attached process and the data types it can still be.
/// </summary>
public record ScanMatch(ulong Address, MatchFlags Flags);

/// <summary>
/// libscanmem's match_info bits: unsigned and signed integers of 8 to 64 bits, and floats.
/// </summary>
[Flags]
public enum MatchFlags : ushort
{
    U8 = 1,
    S8 = 2,
    U16 = 4,
    S16 = 8,
    U32 = 16,
    S32 = 32,
    U64 = 64,
    S64 = 128,
    F32 = 256,
    F64 = 512,
}
