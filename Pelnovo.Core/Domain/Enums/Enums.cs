/*
 * Defines the enumerations shared across the domain. They cover feature pages and tiers, license
 * feature flags, sensitive-field rules, activation and product-validation outcomes, license state,
 * compression level, document kind and PDF/A level.
 */
namespace Pelnovo.Domain.Enums;

/// <summary>功能代码：每个功能页一个；0 为无法识别。</summary>
public enum FeatureCode
{
    Unknown = 0,
    /// <summary>
    /// Members after Unknown take consecutive values starting at 1.
    /// </summary>
    TrueRedaction,
    DiffCompare,
    PdfArchive,
    BatchRedaction,
    InvoiceDedup,
    LocalOcr,
    MergeSplitCompress,
    PermissionEncrypt,
    MetadataClean,
}

/// <summary>功能档位：免费档或需要授权的高级档。</summary>
public enum FeatureTier
{
    Free = 0,
    Premium,
}

/// <summary>授权功能位（六位，All = 63）。</summary>
[Flags]
public enum LicenseFeature
{
    None = 0,
    TrueRedaction = 1,
    DiffCompare = 2,
    PdfArchive = 4,
    BatchRedaction = 8,
    InvoiceDedup = 16,
    UnlimitedPages = 32,
    /// <summary>
    /// All is the OR of the six flags: 1+2+4+8+16+32 = 63. A flag added at 64 would not be included
    /// in All unless All's value changes too.
    /// </summary>
    All = 63,
}

/// <summary>敏感字段规则。</summary>
public enum SensitiveFieldRule
{
    InvoiceNumber,
    TaxIdentifier,
    MonetaryAmount,
    BankAccountNumber,
    ContactPhone,
    MailingAddress,
    IdentityNumber,
    EmailAddress,
}

/// <summary>激活失败原因；成功时保持默认值 None。</summary>
public enum ActivationFailureReason
{
    None = 0,
    Empty,
    BadFormat,
    BadSignature,
    WrongMachine,
    NotYetValid,
    Expired,
    WrongApp,
}

/// <summary>授权状态。</summary>
public enum LicenseState
{
    Unactivated = 0,
    Authorized,
    Expired,
}

/// <summary>压缩档位；引擎只区分 None 与其余档位。</summary>
public enum CompressionLevel
{
    None = 0,
    Balanced,
}

/// <summary>文档类型。</summary>
public enum DocumentKind
{
    Pdf = 0,
    Docx,
    Xlsx,
    Text,
}

/// <summary>PDF/A 归档级别。</summary>
public enum PdfAConformance
{
    PdfA1b = 0,
    PdfA2b,
    PdfA3b,
}

/// <summary>商品（授权定义）校验错误。</summary>
public enum LicenseValidationError
{
    None = 0,
    MissingCode,
    InvalidPrice,
    EmptyFeatures,
    UnknownFeatures,
    InvalidDuration,
}
