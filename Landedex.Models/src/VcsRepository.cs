namespace Landedex.Models
{
    /// <summary>
    /// A repository as listed by a source control provider, with the group (account, project or
    /// organization) it belongs to.
    /// </summary>
    public class VcsRepository
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public bool IsPrivate { get; set; }
        public string ScmType { get; set; }
        public string MasterBranch { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        public string GroupAvatarUrl { get; set; }
        public bool ShowAccessMoniker { get; set; }
        public bool ShowScmMoniker { get; set; }
    }
}
