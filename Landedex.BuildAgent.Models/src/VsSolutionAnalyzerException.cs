using System;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// Raised when a solution cannot be analyzed.
    /// </summary>
    public class VsSolutionAnalyzerException : Exception
    {
        public VsSolutionAnalyzerException(string message) : base(message)
        {
        }
    }
}
