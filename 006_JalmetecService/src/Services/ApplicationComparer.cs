/*
 * Decides when two installed-application records count as the same entry, for hash-based
 * collections or LINQ calls that take an IEqualityComparer. Name and Location are compared
 * case-insensitively with ordinal rules and Version exactly, and GetHashCode uses the same rules
 * so that equal records hash alike.
 */
using System;
using System.Collections.Generic;
using Jalmetec.Contracts.Models.SystemInfo;

namespace Jalmetec.Service.Services
{
    public class ApplicationComparer: IEqualityComparer<InstalledApplication>
    {
        public bool Equals(InstalledApplication x, InstalledApplication y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            // Records of different runtime types never match, even when every field is identical.
            if (x.GetType() != y.GetType()) return false;
            return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) 
                   && string.Equals(x.Version, y.Version) 
                   && string.Equals(x.Location, y.Location, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(InstalledApplication obj)
        {
            unchecked
            {
                var hashCode = 65537;
                // Uses the same case-insensitive ordinal comparer as Equals, so "App" and "APP"
                // give equal hashes; a null field contributes 0.
                hashCode = (hashCode * 397) ^ (obj.Name != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name) : 0);
                hashCode = (hashCode * 397) ^ (obj.Version != null ? obj.Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (obj.Location != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Location) : 0);
                return hashCode;
            }
        }
    }
}
