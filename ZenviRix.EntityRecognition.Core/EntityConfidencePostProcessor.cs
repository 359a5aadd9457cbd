/*
 * Enumerations for the recognizer's input and output: model confidence, final confidence,
 * decision, naming type and candidate type.
 */
namespace ZenviRix.EntityRecognition.Core;

public enum EntityCandidateConfidence
{
    Low = 0,
    Medium = 1,
    High = 2
}

/// <summary>
/// Rejected has the lowest value, and overlap resolution sorts by this value in descending order,
/// so High comes before Medium when lengths are equal.
/// </summary>
public enum EntityFinalConfidence
{
    Rejected = 0,
    Low = 1,
    Medium = 2,
    High = 3
}

public enum EntityDecision
{
    Rejected = 0,
    ManualReview = 1,
    Accepted = 2
}

public enum EntityNamingType
{
    Unknown = 0,
    ProperName = 1,
    AdministrativeDivision = 2,
    GenericFunctionalArea = 3,
    GenericOrganization = 4,
    JobTitle = 5,
    CommonEngineeringNoun = 6,
    WeakSuffix = 7
}

public enum EntityCandidateType
{
    Other = 0,
    Organization = 1,
    CompanyFullName = 2,
    CompanyShortName = 3,
    PersonName = 4,
    PersonRole = 5,
    AdministrativeDivision = 6,
    Location = 7,
    Facility = 8
}
