using System.Collections.Generic;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Outcome of building a report query: on success a <see cref="ReportQuery"/>, on failure a
/// list of <see cref="ReportValidationError"/> explaining what is wrong.
/// </summary>
public class ReportBuildResult
{
    #region Properties

    /// <summary>
    /// Gets a value indicating whether the build produced a usable query.
    /// </summary>
    public bool Success => Errors.Count == 0 && Query != null;

    /// <summary>
    /// Gets the validation errors; empty when the build succeeded.
    /// </summary>
    public IList<ReportValidationError> Errors { get; } = new List<ReportValidationError>();

    /// <summary>
    /// Gets the built query; null when the build failed.
    /// </summary>
    public ReportQuery Query { get; internal set; }

    #endregion
}
