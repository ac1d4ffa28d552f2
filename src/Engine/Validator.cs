/*
 * Records for a validation outcome: a validity flag plus a list of coded issue messages.
 */
using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine;

public sealed record ValidationIssue(string Code, string Message);

public sealed record ValidationResult(bool IsValid, IReadOnlyList<ValidationIssue> Issues);
