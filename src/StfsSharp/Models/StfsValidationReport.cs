/*
 * Holds a validation outcome: validity flag, counts of checked items and bytes, and issues.
 */
using System.Collections.Generic;

namespace StfsSharp.Models;

public sealed record StfsValidationReport(
    bool IsValid,
    int FilesChecked,
    int BlocksChecked,
    int HashTablesChecked,
    long BytesChecked,
    IReadOnlyList<StfsValidationIssue> Issues);
