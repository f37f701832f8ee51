/*
 * Request to create an account user; FullName and Email must be non-empty, while Password,
 * GeneratePassword and RoleId default to null, false and 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddAccountUserRequest
    {
        [Required]
        public string FullName { get; set; }
        [Required]
        public string Email { get; set; }
        public string Password { get; set; }
        public bool GeneratePassword { get; set; }
        public int RoleId { get; set; }
    }
}
