/*
 * Wraps System.Version for product versions so that versions given with two, three or four fields
 * compare, hash and print alike. FromString is the only public way in and pads missing fields with
 * zero; the comparison methods and operators then order null below every version.
 */
using System;
using System.Globalization;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A Windows Installer product version (major.minor.build, with an optional fourth field).
    /// </summary>
    public sealed class MsiVersion : IComparable<MsiVersion>
    {
        private readonly Version version;

        public static MsiVersion Min { get; } = new MsiVersion(new Version(0, 0, 0, 0));
        public static MsiVersion Max { get; } = new MsiVersion(new Version(255, 255, 65535, 65535));

        private MsiVersion(Version version)
        {
            this.version = version;
        }

        /// <summary>
        /// Parses "a.b", "a.b.c" or "a.b.c.d". Throws ArgumentException on a missing or malformed
        /// version.
        /// </summary>
        public static MsiVersion FromString(string value)
        {
            Version parsed;
            // Surrounding whitespace is trimmed, but a single field such as "5" fails to parse and
            // throws.
            if (string.IsNullOrEmpty(value) || !Version.TryParse(value.Trim(), out parsed))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid product version.", value));
            }
            return new MsiVersion(new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0)));
        }

        public int CompareTo(MsiVersion other)
        {
            // Any version is greater than null.
            return ReferenceEquals(other, null) ? 1 : version.CompareTo(other.version);
        }

        public override bool Equals(object obj)
        {
            return obj is MsiVersion other && version.Equals(other.version);
        }

        public override int GetHashCode()
        {
            return version.GetHashCode();
        }

        public override string ToString()
        {
            return version.ToString();
        }

        private static int Compare(MsiVersion a, MsiVersion b)
        {
            // Handles a null left operand as well, so the operators never throw: null against null
            // gives 0, and null against a version gives -1.
            return ReferenceEquals(a, null) ? (ReferenceEquals(b, null) ? 0 : -1) : a.CompareTo(b);
        }

        public static bool operator <(MsiVersion a, MsiVersion b) { return Compare(a, b) < 0; }
        public static bool operator >(MsiVersion a, MsiVersion b) { return Compare(a, b) > 0; }
        public static bool operator <=(MsiVersion a, MsiVersion b) { return Compare(a, b) <= 0; }
        public static bool operator >=(MsiVersion a, MsiVersion b) { return Compare(a, b) >= 0; }
    }
}
