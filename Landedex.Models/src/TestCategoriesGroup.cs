using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Group of test categories specified in build configuration
    /// </summary>
    public partial class TestCategoriesGroup
    {
        /// <summary>
        /// Created empty by the constructor, so a new group never has a null list.
        /// </summary>
        public IList<StringValue> Categories { get; set; }

        public TestCategoriesGroup()
        {
            Categories = new List<StringValue>();
        }
    }
}
