namespace V40;

/// <summary>Registry value kinds of MMDevice property-store values (a VT_BLOB property is stored as REG_BINARY).</summary>
internal enum Kind : uint { Blob = 3 }
