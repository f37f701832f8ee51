/*
 * One test result: name, file, framework, outcome, duration, error text, captured output and
 * timestamps.
 */
using System;

namespace Landedex.Models;

public class BuildJobTestModel
{
    public int BuildJobTestId { get; set; }

    public string Name { get; set; }

    public string FileName { get; set; }

    public string Framework { get; set; }

    /// <summary>
    /// A free string; TestOutcome lists the named values.
    /// </summary>
    public string Outcome { get; set; }

    /// <summary>
    /// Nullable, so a test can have no recorded duration; the unit is not set here.
    /// </summary>
    public long? Duration { get; set; }

    public string ErrorMessage { get; set; }

    public string ErrorStackTrace { get; set; }

    public string StdOut { get; set; }

    public string StdErr { get; set; }

    public DateTimeOffset Created { get; set; }
    public DateTimeOffset? Updated { get; set; }
}
