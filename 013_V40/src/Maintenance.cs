/*
 * Refreshes an engine binding on Windows by verifying a candidate package, observing the Windows
 * audio COM environment and handing preparation, commit and inspection to BindingRefresh. Prepare
 * pins the discovery file by its full path and hash and records an observation, and Commit
 * re-verifies the candidate before committing that plan. ObserveWindows reads two InprocServer32
 * registrations from 64-bit HKLM and requires each to resolve to its expected system-directory
 * DLL, which it then hashes. It then checks that the policy class activates and that capture
 * endpoints can be enumerated.
 */
namespace V40;

using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Text.Json.JsonSerializer;

public sealed record EngineBindingRefreshResult(string Operation, string Status, string DiscoveryPath, string DiscoverySha256, string ReceiptPath);

public static class EngineBindingMaintenance {
	/// <summary>
	/// The candidate is checked for a Windows installation before any path is resolved, and
	/// relative paths resolve against the current directory.
	/// </summary>
	public static PreparedEngineBindingRefresh Prepare(string discoveryPath, string discoverySha256, EngineCandidatePackage candidate, string unusedOutputDirectory) {
		CandidateConstruction.VerifyWindowsInstallation(CandidateConstruction.Verify(candidate, true));
		return new(BindingRefresh.Prepare(new FilePin(Path.GetFullPath(discoveryPath), discoverySha256), candidate, Path.GetFullPath(unusedOutputDirectory), BindingEnvironment.ObserveWindows()));
	}
	public static EngineBindingRefreshResult Commit(PreparedEngineBindingRefresh review) {
		ArgumentNullException.ThrowIfNull(review);
		// ObserveWindows always sets Fixture to false, so only a plan whose environment came from
		// somewhere else is refused here.
		Evidence.Require(!review.Plan.Environment.Fixture, "Controlled binding review cannot authorize Windows maintenance");
		CandidateConstruction.VerifyWindowsInstallation(CandidateConstruction.Verify(review.Plan.Candidate, true));
		// The observer is passed as a method group, so BindingRefresh can observe Windows again at
		// commit time instead of reusing the prepared snapshot.
		return BindingRefresh.Commit(review.Plan, BindingEnvironment.ObserveWindows, null);
	}
	/// <summary>
	/// Resume repeats the whole Commit path, including candidate verification.
	/// </summary>
	public static EngineBindingRefreshResult Resume(PreparedEngineBindingRefresh review) => Commit(review);
	public static string Inspect(PreparedEngineBindingRefresh review) => BindingRefresh.Inspect(review.Plan);
}

internal sealed record BindingEnvironment(string Build, int Revision, string Architecture, bool Fixture, string PolicyRegistration, string PolicyRegistrationHash, string EnumeratorRegistrationHash, FilePin PolicyServer, FilePin EnumeratorServer, bool PolicyInterfaceAvailable, bool EnumeratorAvailable) {
	internal const string PolicyClass = "{870af99c-171d-4f9e-af0d-e63df40c2bc9}";
	internal const string EnumeratorClass = "{bcde0395-e52f-467c-8e3d-c4579291692e}";
	internal const string Registration = @"SOFTWARE\Classes\CLSID\{870af99c-171d-4f9e-af0d-e63df40c2bc9}\InprocServer32";
	internal const string EnumeratorRegistration = @"SOFTWARE\Classes\CLSID\{bcde0395-e52f-467c-8e3d-c4579291692e}\InprocServer32";
	/// <summary>
	/// Reads the key's default value, where type 1 is REG_SZ and type 2 is REG_EXPAND_SZ, decodes
	/// it as base64 UTF-16 and trims trailing nulls. For example,
	/// %SystemRoot%\System32\AudioSes.dll expands and then matches expected if it lands in
	/// systemDirectory, whatever its letter case.
	/// </summary>
	internal static FilePin Server(Tree registration, string name, string systemDirectory) {
		Value value = registration.Values.GetValueOrDefault("");
		Evidence.Require(value is not null && value.Type is 1 or 2, "COM server registration absent or not a string");
		string path = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(value.Bytes)).TrimEnd('\0');
		if (value.Type == 2) path = Environment.ExpandEnvironmentVariables(path);
		string expected = Path.Combine(systemDirectory, name);
		Evidence.Require(Path.GetFullPath(path).Equals(expected, StringComparison.OrdinalIgnoreCase), "Unrecognized Windows COM server implementation");
		// The pin uses the expected path rather than the registry text, so the pinned path never
		// depends on how the registry spells it.
		return new(expected, Evidence.FileHash(expected));
	}
	internal static BindingEnvironment ObserveWindows() {
		Evidence.Require(OperatingSystem.IsWindows() && Environment.Is64BitProcess, "Windows x64 binding observation required");
		using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		Tree policy = RegistryState.Read(root, Registration);
		Tree enumerator = RegistryState.Read(root, EnumeratorRegistration);
		string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
		FilePin policyServer = Server(policy, "AudioSes.dll", system);
		FilePin enumeratorServer = Server(enumerator, "MMDevApi.dll", system);
		object? activation = null;
		try {
			// With throwOnError set, an unregistered class throws here, and the finally block
			// releases any instance whether or not the interface check passes.
			activation = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(PolicyClass), true));
			Evidence.Require(activation is IPolicyConfig, "Required IPolicyConfig interface unavailable");
		} finally {
			if (activation is not null && Marshal.IsComObject(activation)) Marshal.ReleaseComObject(activation);
		}
		// The GuidOf results are discarded and each device is disposed, so this loop matters only
		// for whether it finishes without an exception.
		using (MMDeviceEnumerator devices = new())
			foreach (MMDevice device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All)) using (device) _ = Core.GuidOf(device.ID);
		using RegistryKey? version = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
		// A missing UBR value gives revision 0, and both availability flags are true because
		// reaching this line means both checks above passed.
		return new(Environment.OSVersion.Version.ToString(), Convert.ToInt32(version?.GetValue("UBR") ?? 0), "X64", false, Registration, Evidence.Digest(policy), Evidence.Digest(enumerator), policyServer, enumeratorServer, true, true);
	}
}

/// <summary>
/// This plan is passed between Prepare, Commit and Inspect, and Environment keeps the observation
/// made during Prepare.
/// </summary>
internal sealed record BindingRefreshPlan(int Schema, string Operation, FilePin Source, WindowsDiscoveryInputs Before, EngineCandidatePackage Candidate, BindingEnvironment Environment, string OutputDirectory, FilePin[] Dependencies, string Seal);
