/*
 * Plain data carriers for NuGet feeds, covering a feed record, the arguments of an OData query and
 * a package id and version pair.
 */
using System;

namespace Landedex.Models
{
    public class NuGetFeedModel
    {
        public int NuGetFeedId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public int AccountId { get; set; }
        /// <summary>
        /// ProjectId and IsPrivateProject are nullable, so a feed record may have no project
        /// attached.
        /// </summary>
        public int? ProjectId { get; set; }
        public bool? IsPrivateProject { get; set; }
        public string ApiKey { get; set; }
        public bool PublishingEnabled { get; set; }
        public string AccountTimeZoneId { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }

    public class ODataRequestArgs
    {
        public string Filter { get; set; }
        public string OrderBy { get; set; }
        /// <summary>
        /// Skip is a plain int that defaults to 0, while Top is nullable, so a null Top means no
        /// page size was given.
        /// </summary>
        public int Skip { get; set; }
        public string[] SkipToken { get; set; }
        public int? Top { get; set; }
    }

    public class PackageIdVersion
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
