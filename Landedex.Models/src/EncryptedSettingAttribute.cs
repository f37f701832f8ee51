/*
 * Empty marker attribute that may be applied only to properties.
 */
using System;

namespace Landedex.Models
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedSettingAttribute : Attribute
    {

    }
}
