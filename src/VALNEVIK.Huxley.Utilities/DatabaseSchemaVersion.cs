namespace VALNEVIK.Huxley.Utilities
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///   The company file database schema version this program works with, and the product versions of older schemas.
    /// </summary>
    public static class DatabaseSchemaVersion
    {
        /// <summary>
        ///   Product versions of the schemas that did not record their product version in DbVersionInfo.
        /// </summary>
        private static readonly Dictionary<int, Version> ProductVersions = new Dictionary<int, Version>
        {
            { 74, new Version(2013, 0) }
        };

        public static Version Current
        {
            get { return new Version(110, 2); }
        }

        /// <summary>
        ///   Gets the product version that created files of the given schema version, or null when unknown.
        /// </summary>
        public static Version ProductVersionFromSchemaVersion(Version schemaVersion)
        {
            Version productVersion;
            return ProductVersions.TryGetValue(schemaVersion.Major, out productVersion) ? productVersion : null;
        }
    }
}
