namespace ScanmemMcp.Core;

/// <summary>
/// The data types a scan looks for. Each name is also scanmem's own name for the type.
/// </summary>
public enum ScanDataType
{
    AnyNumber,
    AnyInteger,
    AnyFloat,
    Integer8,
    Integer16,
    Integer32,
    Integer64,
    Float32,
    Float64,
}
