/*
 * Picks which IFileMetadataProvider to build for a company file's schema major version. Each key
 * is the lowest schema version a provider handles: an exact key wins, otherwise the nearest lower
 * key, otherwise the first entry.
 */
using System;

using System.Collections.Generic;
using System.Linq;

namespace Huxley.Sync.Client.FileMetadata
{
    public class FileMetadataProviderFactory
    {
        #region Private Members

        // update this dictionary to map your converter to the new version you are handling

        private readonly Dictionary<int, Type> _metaDataProvidersDictionary = new Dictionary<int, Type>
        {
            {74, typeof (FileMetadataProvider)}
            // {intial db schema version, implementation provider}
        }; 

        private Type GetClosestProviderMatch(int dbVersion)
        {
            // Walking backwards assumes keys are listed in ascending order. With only key 74,
            // version 120 matches here, while version 50 falls through to the first entry; both
            // get FileMetadataProvider.
            foreach (var metadataProvider in _metaDataProvidersDictionary.Reverse())
            {
                if (dbVersion >= metadataProvider.Key)
                {
                    return metadataProvider.Value;
                }
            }
            return _metaDataProvidersDictionary.Values.First();
        }
        #endregion

        #region Internal Methods
        public IFileMetadataProvider CreateInstance(int dbVersion)
        {
            Type provider;

            if (!_metaDataProvidersDictionary.TryGetValue(dbVersion, out provider))
            {
                provider = GetClosestProviderMatch(dbVersion);
            }

            // The provider type needs a public parameterless constructor, and a type that doesn't
            // implement the interface comes back as null.
            return Activator.CreateInstance(provider) as IFileMetadataProvider;
        }
        #endregion
    }
}
