/*
 * User details update: a required full name and an int page size that defaults to 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateUserDetailsRequest
    {
        [Required]
        public string FullName { get; set; }
        public int PageSize { get; set; }
    }
}
