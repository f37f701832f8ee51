using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// A project's settings as the user saves them, with the repository password in clear.
    /// </summary>
    public class UpdateProjectRequest : ProjectModel
    {
        public string RepositoryPassword { get; set; }
    }
}
