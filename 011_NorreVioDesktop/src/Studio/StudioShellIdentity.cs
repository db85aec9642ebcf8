/*
 * A bindable profile card for the Studio holds one profile's name, summary, status, cover and
 * issues. Its display properties prefer a presentation object and fall back to the plain strings.
 * Its setters raise no events, so callers must call Changed() after updating. Two records carry a
 * diagnostic row and the result of a community import.
 */
namespace NorreVio.Desktop.Studio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Media;
    using NorreVio.Core.Application;
    using NorreVio.Core.Contracts;
    using NorreVio.Core.Domain;

    public sealed class StudioProfileCard : INotifyPropertyChanged
    {
        string name;
        string summary;
        /// <summary>
        /// A new card starts as an inactive, registered profile with localized default name and
        /// summary presentations and no issues.
        /// </summary>
        public StudioProfileCard(Guid profileId)
        {
            this.ProfileId = profileId;
            this.name = "Profile";
            this.NamePresentation = ProfileText.T("Card.DefaultName");
            this.summary = "Registered Profile · open to inspect";
            this.SummaryPresentation = ProfileText.T("Card.RegisteredSummary");
            this.Status = "Registered Profile";
            this.Presentation = ProfileText.Attach(new StudioProfilePresentation(StudioProfileState.Inactive, "Inactive Profile."), ProfileText.T("Presentation.Inactive"));
            this.Issues = Array.Empty<StudioCurrentIssue>();
        }

        public Guid ProfileId { get; }
        internal object NamePresentation { get; set; }
        /// <summary>
        /// The presentation object wins while it is set; assigning Name clears it, so the raw name
        /// shows from then on.
        /// </summary>
        internal object DisplayName => this.NamePresentation ?? this.Name;
        public string Name
        {
            get => this.name;
            internal set
            {
                this.name = value;
                // Clearing the presentation keeps the default localized name from hiding a name
                // that was set explicitly.
                this.NamePresentation = null;
            }
        }

        public bool IsActive { get; internal set; }
        public bool IsOpening { get; internal set; }
        public bool IsSelectedForEditing { get; internal set; }
        public int PageCount { get; internal set; }
        internal object SummaryPresentation { get; set; }
        internal object DisplaySummary => this.SummaryPresentation ?? this.Summary;
        public string Summary
        {
            get => this.summary;
            internal set
            {
                this.summary = value;
                // Works the same way as Name: an explicit summary replaces the default localized
                // summary presentation.
                this.SummaryPresentation = null;
            }
        }

        public string Status { get; internal set; }
        public StudioProfilePresentation Presentation { get; internal set; }
        /// <summary>
        /// Example: Name "Vocals", a presentation title "Inactive" and a card selected for editing
        /// give "Vocals, Inactive, selected in Studio".
        /// </summary>
        public string AutomationName => this.Name + ", " + this.Presentation.Title + (this.IsSelectedForEditing ? ", selected in Studio" : "");
        public ImageSource Cover { get; internal set; }

        internal IssueCopy? CoverDiagnosticCopy { get; set; }
        public string CoverDiagnostic
        {
            get => this.CoverDiagnosticCopy?.Canonical;
            // One string is stored as both the canonical and the display copy. Null clears both,
            // so CoverDiagnosticDisplay also becomes null.
            internal set => this.CoverDiagnosticCopy = value is null ? null : new(value, value);
        }

        internal object CoverDiagnosticDisplay => this.CoverDiagnosticCopy?.Display;
        public string CoverHistoricalObservation { get; internal set; }
        public IReadOnlyList<StudioCurrentIssue> Issues { get; internal set; }
        internal CompleteApplicationProfile Complete { get; set; }

        /// <summary>
        /// These cover-loading fields are plain fields, so writing them raises no notification by
        /// itself.
        /// </summary>
        internal CoverObservation ObservedCoverHealth;
        internal bool Visible;
        internal long CoverGeneration;
        internal CancellationTokenSource CoverCancellation;
        internal ProfileCoverReference LoadedCover;

        /// <summary>
        /// A null property name in PropertyChangedEventArgs tells bindings that every property may
        /// have changed, so one call refreshes the whole card.
        /// </summary>
        internal void Changed() => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed record StudioDiagnosticRow(string Id, string Summary, string Detail, StudioDestination Destination, Guid? ProfileId = null)
    {
        public AuthoringIssueSeverity Severity { get; init; }
        /// <summary>
        /// Defaults to an empty array, so an unset list reads as empty rather than null.
        /// </summary>
        public IReadOnlyList<LocatedAuthoringIssue> AffectedItems { get; init; } = Array.Empty<LocatedAuthoringIssue>();
        public NorreVio.Core.Contracts.PresentationText Guidance { get; init; }
    }

    /// <summary>
    /// Records how one import went: the operation, the target profile, whether it was registered or
    /// needs review, and whether an old profile was removed and an origin saved. Any failure is
    /// carried alongside, and the optional flags default to false and the failures to null.
    /// </summary>
    sealed record CommunityImportOutcome(StudioPortabilityOperation Operation, Guid? ProfileId, string ProfileName,
        bool Registered, bool NeedsReview, bool OldRemoved = false, bool OriginSaved = false,
        Exception Failure = null, Exception OriginFailure = null)
    {
        /// <summary>
        /// Init-only members set outside the positional constructor, with false and null as their
        /// defaults.
        /// </summary>
        internal bool ReplacedKept { get; init; }
        internal Exception RemovalFailure { get; init; }
    }
}
