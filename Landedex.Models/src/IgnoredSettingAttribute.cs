/*
 * Marker attribute for properties only, with no members of its own.
 */
using System;

namespace Landedex.Models
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoredSettingAttribute : Attribute
    {

    }
}
