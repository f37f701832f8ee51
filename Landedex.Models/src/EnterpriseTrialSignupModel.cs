/*
 * Enterprise trial signup model; it declares no members.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class EnterpriseTrialSignupModel
    {
    }
}
