namespace V40;

/// <summary>Independent stream qualification evidence: content and state of the processed stream agreed.</summary>
internal sealed record OperationalStreamQualification(bool ContentAndState);

/// <summary>Independent format qualification evidence: every negotiated form qualified.</summary>
internal sealed record OperationalFormsQualification(bool Qualified);
