/*
 * Declares an internal class named LetsEncryptOptions that has no members.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models.System
{
    class LetsEncryptOptions
    {
    }
}
