using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Class representing a Obrotro product version. Equality is defined based on the version numbers, not content
    /// </summary>
    public class ProductVersion
    {
        /// <summary>
        /// Constructs a product version object
        /// </summary>
        /// <param name="major">The major version</param>
        /// <param name="minor">The minor version</param>
        public ProductVersion(int major, int minor = 0)
        {
            // System.Version throws ArgumentOutOfRangeException for a negative major or minor.
            // Build and revision stay undefined, so every ProductVersion compares on major first,
            // then minor.
            Version = new Version(major, minor);
        }

        /// <summary>
        /// The current product version, based on the running component.
        /// </summary>
        public static ProductVersion CurrentVersion
        {
            get
            {
                // Every property builds a new instance, so compare versions with == or Equals.
                // ReferenceEquals(CurrentVersion, CvadOnPrem2402CU3) is false, although both are
                // 330.3100.
                return CvadOnPrem2402CU3;
            }
        }

        /// <summary>
        /// The None 0.0 product version, for products that are not related to Obrotro product version numbering.
        /// </summary>
        public static ProductVersion None
        {
            get
            {
                // 0.0 is below every listed release, so None < x is true for each of them.
                return new ProductVersion(0, 0);
            }
        }

        /// <summary>
        /// XenDesktop 2.0
        /// </summary>
        public static ProductVersion Barossa
        {
            get
            {
                return new ProductVersion(2, 0);
            }
        }

        /// <summary>
        /// XenDesktop 2.1
        /// </summary>
        public static ProductVersion Galicia
        {
            get
            {
                return new ProductVersion(3, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 3.0
        /// </summary>
        public static ProductVersion Sonoma
        {
            get
            {
                return new ProductVersion(4, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 4.0
        /// </summary>
        public static ProductVersion Bordeaux
        {
            get
            {
                return new ProductVersion(5, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 5.0
        /// </summary>
        public static ProductVersion Rhone
        {
            get
            {
                return new ProductVersion(6, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 5.1
        /// </summary>
        public static ProductVersion Cork
        {
            get
            {
                return new ProductVersion(7, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 5.2
        /// </summary>
        public static ProductVersion Alsace
        {
            get
            {
                return new ProductVersion(8, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 5.6
        /// </summary>
        public static ProductVersion Ibiza
        {
            get
            {
                return new ProductVersion(9, 0);
            }
        }

        public static ProductVersion JasperTP1
        {
            get
            {
                return new ProductVersion(10, 0);
            }
        }

        public static ProductVersion JasperTP2
        {
            get
            {
                return new ProductVersion(11, 0);
            }
        }

        public static ProductVersion Jasper
        {
            get
            {
                return new ProductVersion(12, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.1
        /// </summary>
        public static ProductVersion Bruin
        {
            get
            {
                return new ProductVersion(13, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.5
        /// </summary>
        public static ProductVersion Merlin
        {
            get
            {
                return new ProductVersion(14, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.6
        /// </summary>
        public static ProductVersion Arthur
        {
            get
            {
                return new ProductVersion(15, 0);
            }
        }

        public static ProductVersion Avengers
        {
            get
            {
                return new ProductVersion(16, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.7
        /// </summary>
        public static ProductVersion Aquaman
        {
            get
            {
                return new ProductVersion(17, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.8
        /// </summary>
        public static ProductVersion Blade
        {
            get
            {
                return new ProductVersion(18, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.9
        /// </summary>
        public static ProductVersion Coldfire
        {
            get
            {
                return new ProductVersion(19, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.11
        /// </summary>
        public static ProductVersion Daredevil
        {
            get
            {
                // From here on, majors step by 10 (30, 40, 50, ...), which leaves free values
                // between releases. Ganymede2 (61), JanusTP1 (91) and Larissa2 (111) sit in those
                // gaps.
                return new ProductVersion(30, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.12
        /// </summary>
        public static ProductVersion Elektra
        {
            get
            {
                return new ProductVersion(40, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.13
        /// </summary>
        public static ProductVersion Firebird
        {
            get
            {
                return new ProductVersion(50, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.14
        /// </summary>
        public static ProductVersion Ganymede
        {
            get
            {
                return new ProductVersion(60, 0);
            }
        }

        public static ProductVersion Ganymede2
        {
            get
            {
                return new ProductVersion(61, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.15
        /// </summary>
        public static ProductVersion Hyperion
        {
            get
            {
                return new ProductVersion(70, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.16
        /// </summary>
        public static ProductVersion Io
        {
            get
            {
                return new ProductVersion(80, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.17
        /// </summary>
        public static ProductVersion Janus
        {
            get
            {
                return new ProductVersion(90, 0);
            }
        }

        public static ProductVersion JanusTP1
        {
            get
            {
                return new ProductVersion(91, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.18
        /// </summary>
        public static ProductVersion Kale
        {
            get
            {
                return new ProductVersion(100, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.19
        /// </summary>
        public static ProductVersion Larissa
        {
            get
            {
                return new ProductVersion(110, 0);
            }
        }

        public static ProductVersion Larissa2
        {
            get
            {
                return new ProductVersion(111, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.20
        /// </summary>
        public static ProductVersion Miranda
        {
            get
            {
                return new ProductVersion(120, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.21
        /// </summary>
        public static ProductVersion Nix
        {
            get
            {
                return new ProductVersion(130, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.22
        /// </summary>
        public static ProductVersion Oberon
        {
            get
            {
                return new ProductVersion(140, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.23
        /// </summary>
        public static ProductVersion Phobos
        {
            get
            {
                return new ProductVersion(150, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.24
        /// </summary>
        public static ProductVersion Quasar
        {
            get
            {
                return new ProductVersion(160, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.25
        /// </summary>
        public static ProductVersion Rosalind
        {
            get
            {
                return new ProductVersion(170, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.26
        /// </summary>
        public static ProductVersion Styx
        {
            get
            {
                return new ProductVersion(180, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.27
        /// </summary>
        public static ProductVersion Titan
        {
            get
            {
                return new ProductVersion(190, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.28
        /// </summary>
        public static ProductVersion Umbriel
        {
            get
            {
                return new ProductVersion(200, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.29
        /// </summary>
        public static ProductVersion Vega
        {
            get
            {
                return new ProductVersion(210, 0);
            }
        }

        /// <summary>
        /// XenApp/XenDesktop 7.30
        /// </summary>
        public static ProductVersion Weywot
        {
            get
            {
                return new ProductVersion(220, 0);
            }
        }

        /// <summary>
        /// CVAD 7.31
        /// </summary>
        public static ProductVersion Xenia
        {
            get
            {
                return new ProductVersion(230, 0);
            }
        }

        /// <summary>
        /// CVAD 7.32
        /// </summary>
        public static ProductVersion Ymir
        {
            get
            {
                return new ProductVersion(240, 0);
            }
        }

        /// <summary>
        /// CVAD 7.33
        /// </summary>
        public static ProductVersion Zodiac
        {
            get
            {
                return new ProductVersion(250, 0);
            }
        }

        /// <summary>
        /// CVAD 7.34
        /// </summary>
        public static ProductVersion Amalthea
        {
            get
            {
                return new ProductVersion(260, 0);
            }
        }

        /// <summary>
        /// CVAD 7.35
        /// </summary>
        public static ProductVersion Bestia
        {
            get
            {
                return new ProductVersion(270, 0);
            }
        }

        /// <summary>
        /// CVAD 7.36
        /// </summary>
        public static ProductVersion Cordelia
        {
            get
            {
                return new ProductVersion(280, 0);
            }
        }

        /// <summary>
        /// CVAD 7.37
        /// </summary>
        public static ProductVersion Daphnis
        {
            get
            {
                return new ProductVersion(290, 0);
            }
        }

        /// <summary>
        /// CVAD 7.38
        /// </summary>
        public static ProductVersion Enceladus
        {
            get
            {
                return new ProductVersion(300, 0);
            }
        }

        /// <summary>
        /// CVAD 7.39
        /// </summary>
        public static ProductVersion Farbauti
        {
            get
            {
                return new ProductVersion(310, 0);
            }
        }

        /// <summary>
        /// CVAD 2311
        /// </summary>
        public static ProductVersion CvadOnPrem2311
        {
            get
            {
                return new ProductVersion(320, 0);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO EAR1
        /// </summary>
        public static ProductVersion CvadOnPrem2402EAR1
        {
            get
            {
                // All 2402 builds share major 330 and are ordered by minor: 10, 20, 100, 1000,
                // 2010, 3010, 3100. Minors compare as numbers, so 330.1000 is above 330.100.
                return new ProductVersion(330, 10);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO EAR2
        /// </summary>
        public static ProductVersion CvadOnPrem2402EAR2
        {
            get
            {
                return new ProductVersion(330, 20);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO (E.G. 2402 INTERNAL OR RELEASE)
        /// </summary>
        public static ProductVersion CvadOnPrem2402
        {
            get
            {
                return new ProductVersion(330, 100);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO CU1 (E.G. 2402 CU1 INTERNAL OR RELEASE)
        /// </summary>
        public static ProductVersion CvadOnPrem2402CU
        {
            get
            {
                return new ProductVersion(330, 1000);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO CU2EAR1
        /// </summary>
        public static ProductVersion CvadOnPrem2402CU2EAR1
        {
            get
            {
                return new ProductVersion(330, 2010);
            }
        }

        public static ProductVersion CvadOnPrem2402CU3EAR1
        {
            get
            {
                // 330.3010 is below 330.3100 and above 330.2010. This build therefore sorts after
                // CvadOnPrem2402CU2EAR1 and before CvadOnPrem2402CU3.
                return new ProductVersion(330, 3010);
            }
        }

        /// <summary>
        /// CVAD 2402 ISO CU3 (E.G. 2402 CU3 INTERNAL OR RELEASE)
        /// </summary>
        public static ProductVersion CvadOnPrem2402CU3
        {
            get
            {
                return new ProductVersion(330, 3100);
            }
        }

        /// <summary>
        /// Represents a product version that is known to be higher than this product.
        /// </summary>
        public static ProductVersion UnknownNewer
        {
            get
            {
                // The minor defaults to 0, giving int.MaxValue.0. This is above every other
                // version here and equal only to another UnknownNewer.
                return new ProductVersion(int.MaxValue);
            }
        }

        /// <summary>
        /// Checks for version equality
        /// </summary>
        /// <param name="productVersion">The version to check equality against this version object</param>
        /// <returns>True if the software versions are considered equal, false otherwise</returns>
        public bool Equals(ProductVersion productVersion)
        {
            // ReferenceEquals is needed here. productVersion == null would always be false, and
            // the next line would then throw NullReferenceException.
            if (ReferenceEquals(productVersion, null))
            {
                return false;
            }

            // Equality depends only on the version numbers, never on which property produced the
            // value. Two properties with the same numbers compare equal.
            return productVersion.Version == Version;
        }

        /// <summary>
        /// Gets or sets the 2-part version.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Checks for equality of two ProductVersions. This checks the VERSION of the product, not product equality.
        /// </summary>
        /// <param name="a">First product version</param>
        /// <param name="b">Second product version</param>
        /// <returns>True if the versions are the same</returns>
        public static bool operator ==(ProductVersion a, ProductVersion b)
        {
            // Returns false when either side is null, even when both are. So a check written as
            // version == null is always false; test for null with ReferenceEquals or "is null".
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                //Don't consider two null products equal
                return false;
            }

            return a.Equals(b);
        }

        /// <summary>
        /// Checks for inequality of two ProductVersions. This checks the VERSION of the product, not product equality.
        /// </summary>
        /// <param name="a">First product version</param>
        /// <param name="b">Second product version</param>
        /// <returns>True if the versions are different</returns>
        public static bool operator !=(ProductVersion a, ProductVersion b)
        {
            // This inverts ==, so any null operand gives true, including two nulls.
            return !(a == b);
        }

        /// <summary>
        /// Checks for greater than inequality between versions
        /// </summary>
        /// <param name="a">Left side</param>
        /// <param name="b">Right side</param>
        /// <returns>True if the version of a is greater than b</returns>
        public static bool operator >(ProductVersion a, ProductVersion b)
        {
            // With a null operand every ordering operator returns false. So when one side is null,
            // !(a < b) is not the same as a >= b.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                //Don't consider null products greater than non-null versions
                return false;
            }

            // System.Version compares the major first and uses the minor only on a tie. For
            // example, 330.20 > 310.9000 because 330 > 310.
            return a.Version > b.Version;
        }

        /// <summary>
        /// Checks for less than inequality between versions
        /// </summary>
        /// <param name="a">Left side</param>
        /// <param name="b">Right side</param>
        /// <returns>True if the version of a is less than b</returns>
        public static bool operator <(ProductVersion a, ProductVersion b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                //Don't consider null products less than to non-null versions
                return false;
            }

            return a.Version < b.Version;
        }

        /// <summary>
        /// Checks for greater than or equal inequality between versions
        /// </summary>
        /// <param name="a">Left side</param>
        /// <param name="b">Right side</param>
        /// <returns>True if the version of a is greater than or equal to b</returns>
        public static bool operator >=(ProductVersion a, ProductVersion b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                //Don't consider null products less than to non-null versions
                return false;
            }

            return a.Version >= b.Version;
        }

        /// <summary>
        /// Checks for less than or equal
        /// </summary>
        /// <param name="a">Left side</param>
        /// <param name="b">Right side</param>
        /// <returns>True if the version of a is less than or equal to b</returns>
        public static bool operator <=(ProductVersion a, ProductVersion b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                //Don't consider null products less than to non-null versions
                return false;
            }

            return a.Version <= b.Version;
        }

        /// <summary>
        /// Compares for equality
        /// </summary>
        /// <param name="obj">Object to compare to</param>
        /// <returns>True if it's equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // obj is typed as object here, so this compares references and does not call the
            // overloaded ==. It only short-cuts the case where obj is this same instance.
            if (this == obj)
            {
                return true;
            }

            // This requires the exact runtime type. An instance of a derived type is never equal
            // to a plain ProductVersion through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ProductVersion)obj);
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            // This hashes the same Version that Equals compares, so equal versions land in the
            // same bucket of a dictionary or set.
            return Version.GetHashCode();
        }
    }
}
