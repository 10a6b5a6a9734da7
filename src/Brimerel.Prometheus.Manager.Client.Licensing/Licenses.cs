using System;
using System.Collections.Generic;
using Brimerel.Exactive.Licensing;
using Brimerel.Exactive.Licensing.Target;

namespace Brimerel.Prometheus.Manager.Client.Licensing
{
    /// <summary>
    /// The licence bunches (files, memory) of one instrument and the privileges their verified licences grant.
    /// </summary>
    public sealed class Licenses
    {
#pragma warning disable CS0067 // the bunches are read again on every GetLicensesFor, so nothing needs raising it
        /// <summary>
        /// For owners to be woken when the licences should be checked before their next regular look.
        /// </summary>
        public event EventHandler NeedsRecheck;
#pragma warning restore CS0067

        /// <summary>
        /// A copy of the bunches held now.
        /// </summary>
        public ICollection<LicenseBunch> LicenseBunches
        {
            get
            {
                lock (m_bunches)
                    return m_bunches.ToArray();
            }
        }

        /// <summary>
        /// Add a bunch.
        /// </summary>
        public void Add(LicenseBunch bunch)
        {
            lock (m_bunches)
                m_bunches.Add(bunch);
        }

        /// <summary>
        /// Remove a bunch.
        /// </summary>
        public bool Remove(LicenseBunch bunch)
        {
            lock (m_bunches)
                return m_bunches.Remove(bunch);
        }

        /// <summary>
        /// Drop all bunches.
        /// </summary>
        public void DestroyContent()
        {
            lock (m_bunches)
                m_bunches.Clear();
        }

        /// <summary>
        /// The privileges granted to an instrument by the verified licence sets of all bunches: those bound
        /// to it or to any instrument; the latest expiry wins for a privilege granted twice.
        /// </summary>
        /// <param name="version">The service version asking (the licence sets here carry no version bound).</param>
        /// <param name="id">The instrument's MAC address; 0 when unknown.</param>
        /// <param name="dropExpired">True to leave out privileges that have expired.</param>
        public LicenseDescriptionDictionary GetLicensesFor(Version version, long id, bool dropExpired)
        {
            LicenseDescriptionDictionary ret = new LicenseDescriptionDictionary();
            DateTime now = DateTime.UtcNow;
            foreach (LicenseBunch bunch in LicenseBunches)
            {
                foreach (LicenseSet set in bunch.Licenses)
                {
                    if (set.TargetType == LicenseTargetType.None ||
                        (set.TargetType == LicenseTargetType.Instrument && set.Target != id))
                        continue;
                    foreach (KeyValuePair<string, LicenseDescription> privilege in set.Privileges)
                    {
                        LicenseDescription known;
                        if ((!dropExpired || privilege.Value.Timeout > now) &&
                            (!ret.TryGetValue(privilege.Key, out known) || known.Timeout < privilege.Value.Timeout))
                            ret[privilege.Key] = privilege.Value;
                    }
                }
            }
            return ret;
        }

        private readonly List<LicenseBunch> m_bunches = new List<LicenseBunch>();
    }
}
