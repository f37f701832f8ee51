/*
 * Two summary models for a build job: tests with passed and failed counts, and compilation
 * messages with error and warning counts, each beside a Total and a list.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildJobTestsModel
    {
        public int Total { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public IList<BuildJobTestModel> List { get; set; }
    }

    public class BuildJobCompilationMessagesModel
    {
        public int Total { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public IList<BuildJobCompilationMessageModel> List { get; set; }
    }
}
