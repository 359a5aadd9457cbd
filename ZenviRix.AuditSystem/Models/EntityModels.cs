/*
 * Enums for detected identity entities: their category, confidence, detection mode and text
 * source. EntityConfidence runs from None at zero up to High, so confidence levels compare by
 * value.
 */
namespace ZenviRix.AuditSystem.Models;

public enum EntityCategory
{
    Organization, CompanyFullName, CompanyShortName, PersonName, AdministrativeDivision,
    // 地理名词不能自动等同于具体服务地址，因此保持独立种类。
    Location, Facility, PersonRole, PersonIdentityCombination, PhoneNumber, EmailAddress, Website,
    PostalAddress, CreditCode, IdentityCard, CertificateNumber, HonorAward, Patent,
    EnterprisePerformance, LogoText, DocumentAuthor, DocumentCompany, LastSavedBy,
    TemplatePath, RevisionAuthor, CommentAuthor, CustomSensitiveTerm, OtherIdentityMarker, OtherEntity
}

public enum EntityConfidence { None, Low, Medium, High }

public enum EntityDetectionMode { Normal, Enhanced }

/// <summary>
/// ImageOcr is given Image's value, so the two names cannot be told apart at run time.
/// </summary>
public enum EntityTextSourceType { Paragraph, TableCell, Header, Footer, Comment, Image, ImageOcr = Image }
