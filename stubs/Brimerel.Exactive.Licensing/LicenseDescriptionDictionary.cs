// Stand-in for the maker's licence verification library (ExactiveLicensing): privileges by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// Granted privileges by their machine name, compared by value.
    /// </summary>
    [Serializable]
    public class LicenseDescriptionDictionary : Dictionary<string, LicenseDescription>
    {
        public LicenseDescriptionDictionary()
        {
        }

        protected LicenseDescriptionDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override bool Equals(object obj)
        {
            LicenseDescriptionDictionary other = obj as LicenseDescriptionDictionary;
            return other != null && other.Count == Count &&
                this.All(pair => other.TryGetValue(pair.Key, out LicenseDescription value) && pair.Value.Equals(value));
        }

        public override int GetHashCode()
        {
            return Keys.Aggregate(Count, (hash, key) => hash ^ key.GetHashCode());
        }
    }
}
