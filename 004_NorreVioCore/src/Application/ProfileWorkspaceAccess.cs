/*
 * Ten workspace access levels; EditCapable8 follows NeedsDraftResolution, so underlying values do
 * not rise with the number suffix.
 */
using System.Security.Cryptography;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum ProfileWorkspaceAccess
{
	EditCapable7,
	ReadOnly6,
	RecoveryRequired,
	Unsupported,
	Stale,
	NeedsDraftResolution,
	EditCapable8,
	ReadOnly7,
	ReadOnly8,
	Retryable
}
