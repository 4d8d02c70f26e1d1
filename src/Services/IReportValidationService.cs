using FluentValidation.Results;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Load-scope validation for reports: structural well-formedness,
/// license limits, per-data-source support, column/filter references, and output parameter validity. Errors are
/// keyed by the offending location (<c>ReportValidationError.FieldKey</c>) so the editor can highlight the matching element.
/// Save is blocked while any errors exist; warnings (e.g. an expired license) never block.
/// </summary>
public interface IReportValidationService
{
    /// <summary>
    /// Validates one report definition's JSON document.
    /// </summary>
    /// <param name="definitionJson">The report's <c>DefinitionJson</c> (may be <c>null</c>/empty for a report never saved in the editor).</param>
    /// <returns>The outcome: structured errors (block save) and warnings (shown, don't block).</returns>
    ValidationResult Validate(string definitionJson);
}

/// <summary>
/// One machine-readable, locatable defect in a report definition. <see cref="Code"/> is the stable
/// cross-process token (<c>LicenseError.Code</c> pattern) persisted in
/// <c>ReportDefinition.LastValidationErrorsJson</c>; <see cref="FieldKey"/> points at the offending element
/// (e.g. <c>filter:a1b2c3d4</c> or <c>section:main:1</c>) and is resolved to human-readable text at render time
/// from the current locale and current entity names.
/// </summary>
public record ReportValidationError(string Code, string FieldKey = "");
