/*
 * Two choice records, one for a recording input and one for a local output, each pairing a label
 * with an availability flag. Each shows a shorter display name by cutting a trailing " · " plus
 * endpoint value off its label, and builds its search text from MicrophoneText.
 */
namespace NorreVio.Desktop.Studio
{
    using System.Text.Json.Serialization;
    using NorreVio.Core.Domain;

    public sealed record StudioRecordingChoice(EndpointIdentity? Endpoint, string Label, bool Available) : StudioMicrophoneChoice(Label, Available)
    {
        /// <summary>
        /// Search text is computed from the record on each read, so it is left out of JSON
        /// serialization.
        /// </summary>
        [JsonIgnore]
        public override string DisplaySearchText => MicrophoneText.ChoiceLabel(this, false).ToString() ?? "";

        public string DisplayName
        {
            get
            {
                if (Endpoint is null)
                {
                    return "Not selected";
                }

                // Example: Label "Desk Mic · abc" with endpoint value "abc" gives "Desk Mic"; a
                // label without that exact ordinal suffix is returned unchanged.
                const string suffix = " · ";
                return Label.EndsWith(suffix + Endpoint.Value, System.StringComparison.Ordinal)
                    ? Label[..^(Endpoint.Value.Length + suffix.Length)]
                    : Label;
            }
        }

        public override string ToString() => Label;
    }

    public sealed record StudioOutputChoice(LocalOutputPreference Preference, string Label, bool Available) : StudioMicrophoneChoice(Label, Available)
    {
        [JsonIgnore]
        public override string DisplaySearchText => MicrophoneText.ChoiceLabel(this, false).ToString() ?? "";

        public string DisplayName
        {
            get
            {
                // In default mode the label is ignored and fixed text is shown.
                if (Preference.Mode == LocalOutputMode.WindowsDefault)
                {
                    return "Windows default";
                }

                const string suffix = " · ";
                var endpoint = Preference.Endpoint;
                // A missing endpoint leaves the full label, since there is no suffix to match.
                return endpoint is not null && Label.EndsWith(suffix + endpoint.Value, System.StringComparison.Ordinal)
                    ? Label[..^(endpoint.Value.Length + suffix.Length)]
                    : Label;
            }
        }

        public override string ToString() => Label;
    }
}
