/*
 * Hands out unique 16-bit ids and tracks which are in use, guarding the shared dictionary and
 * counter with one lock object; the bulk methods run callbacks after releasing it.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Prometheus.Service
{
    public class IdPool
    {
        /// <summary>
        /// Last id issued. Nothing resets it, so creation carries on from here even after bulk
        /// deletion.
        /// </summary>
        private ushort m_runner;
        private object m_lock;
        private Dictionary<ushort, ushort> m_pool = new Dictionary<ushort, ushort>(101);

        public IdPool()
        {
            this.m_pool = new Dictionary<ushort, ushort>(101);
            this.m_runner = 0;
            this.m_lock = new object();
        }

        public ushort CreateId()
        {
            lock (this.m_lock)
            {
                // The ushort cast wraps 65535 to 0, so 0 can be issued. A taken value is skipped
                // in steps of 17: with runner 5 and 6 in use, 23 is returned if free.
                this.m_runner = (ushort) (this.m_runner + 1);
                while (this.m_pool.ContainsKey(this.m_runner))
                {
                    this.m_runner = (ushort) (this.m_runner + 17);
                }
                this.m_pool[this.m_runner] = this.m_runner;
                return this.m_runner;
            }
        }

        public bool DeleteId(ushort id)
        {
            lock (this.m_lock)
            {
                return this.m_pool.Remove(id);
            }
        }

        public void DeleteAllIds(IdIteratorDelegate callback)
        {
            Dictionary<ushort, ushort> newPool = new Dictionary<ushort, ushort>(101);
            Dictionary<ushort, ushort> oldPool = null;
            lock (this.m_lock)
            {
                // Swapping in an empty pool lets the callbacks walk the old ids without holding
                // the lock.
                oldPool = this.m_pool;
                this.m_pool = newPool;
            }
            if (callback != null)
            {
                foreach (ushort id in oldPool.Keys)
                {
                    callback(id);
                }
            }
        }

        public void IterateAllIds(IdIteratorDelegate callback)
        {
            ushort[] ids = null;
            lock (this.m_lock)
            {
                // Copying the keys gives callbacks a fixed list, so ids deleted meanwhile are
                // still reported.
                ids = new ushort[this.m_pool.Count];
                this.m_pool.Keys.CopyTo(ids, 0);
            }
            if (callback != null)
            {
                foreach (ushort id in ids)
                {
                    callback(id);
                }
            }
        }
    }
}
