/*
 * Declares time zone listing and conversion between UTC and a zone given by string ID, including
 * parsing and formatting of local times.
 */
using Landedex.Models;
using System;
using System.Collections.Generic;

namespace Landedex.Services
{
    public interface ITimeZoneService
    {
        IEnumerable<TimeZoneModel> GetTimeZones();
        DateTime ConvertFromUtc(string timeZoneId, DateTime dt);
        DateTime ParseToUtc(string timeZoneId, string localDateTime);
        string FormatFromUtc(string timeZoneId, DateTime dt);
    }
}
