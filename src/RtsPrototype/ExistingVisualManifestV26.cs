/*
 * Serializable data holder with a version string, a policy string and a nested group of string
 * fields named for world and portrait atlases per unit kind; the nested group is created up front,
 * so it is non-null before any data is loaded.
 */
using System;

namespace RtsPrototype
{
    [Serializable]
    public sealed class ExistingVisualManifestV26
    {
        public string version;
        public string policy;
        public UnitAtlases unitAtlases = new UnitAtlases();
        [Serializable]
        public sealed class UnitAtlases
        {
            public string workerWorld; public string baseWorld;
            public string eliteWorld; public string officerWorld; public string officerPortrait;
            public string genericWorld; public string genericPortrait;
        }
    }
}
