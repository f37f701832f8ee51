/*
 * An attribute with no members, meant only to mark code.
 */
using System;

namespace Landedex.Models;

public class NonMergeable : Attribute
{
}
