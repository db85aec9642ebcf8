/*
 * Reports progress as a stage name with confirmed, total and transmitted byte counts.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace NorreVio.Reporting.Client;

public sealed record ReportingProgress(string Stage, long ConfirmedBytes = 0, long TotalBytes = 0, long TransmittedBytes = 0, bool Measurable = false);
