/*
 * Checks the report catalog's rules. A content report passes the subject schema with a version-1
 * community subject but not with version 0, and it fails the classified schema without a subject.
 * A technical report passes that schema with no subject. The listing area does not allow this
 * content reason.
 */
using NorreVio.Reporting.Contracts;

namespace NorreVio.Tests;

public class ReportClassificationTests
{
    [Fact]
    public void A_content_report_needs_a_valid_community_subject_and_a_bug_report_none()
    {
        var content = new ReportClassification(ReportCatalog.Version, ReportCatalog.Content, "too-loud");
        var technical = new ReportClassification(ReportCatalog.Version, ReportCatalog.Technical, "profiles-slots");
        var subject = new ReportSubject(ReportSubject.CommunityItem, Guid.NewGuid(), 1, ReportSubject.Sounds);

        Assert.True(ReportCatalog.ValidDocument(ReportCatalog.SubjectSchema, content, subject));
        Assert.False(ReportCatalog.ValidDocument(ReportCatalog.SubjectSchema, content, subject with { Version = 0 }));
        Assert.True(ReportCatalog.ValidDocument(ReportCatalog.ClassifiedSchema, technical, null));
        Assert.False(ReportCatalog.ValidDocument(ReportCatalog.ClassifiedSchema, content, null));
        Assert.False(ReportCatalog.AreaAllows(subject with { Area = ReportSubject.Listing }, content));
    }
}
