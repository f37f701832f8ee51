/*
 * One set of test category names that starts empty. BuildConfigurationModel keeps a list of these
 * as TestCategoriesMatrix.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class TestCategoriesGroup
    {
        public IList<StringValue> Categories { get; set; }

        public TestCategoriesGroup()
        {
            Categories = new List<StringValue>();
        }
    }
}
