/*
 * One compilation message: category, text and details, source file position, owning project, and
 * creation time.
 */
using System;

namespace Landedex.Models;

public class BuildJobCompilationMessageModel
{
    public string Category { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// Line and Column are nullable, so a message may have no source position.
    /// </summary>
    public int? Line { get; set; }
    public int? Column { get; set; }
    public string ProjectName { get; set; }
    public string ProjectFileName { get; set; }
    public DateTimeOffset Created { get; set; }
}
