using System;
using System.Collections.Generic;

namespace Brimerel.Prometheus.Service
{
    public class IdPool
    {
        private ushort m_runner;
        private object m_lock;
        private Dictionary<ushort, ushort> m_pool = new Dictionary<ushort, ushort>(0x65);

        public IdPool()
        {
            this.m_pool = new Dictionary<ushort, ushort>(0x65);
            this.m_runner = 0;
            this.m_lock = new object();
        }

        public ushort CreateId()
        {
            ushort num = 0;
            lock (this.m_lock)
            {
                this.m_runner = (ushort) (this.m_runner + 1);
                while (this.m_pool.ContainsKey(this.m_runner))
                {
                    this.m_runner = (ushort) (this.m_runner + 0x11);
                }
                this.m_pool[this.m_runner] = this.m_runner;
                num = this.m_runner;
            }
            return num;
        }

        public bool DeleteId(ushort id)
        {
            bool flag;
            lock (this.m_lock)
            {
                flag = this.m_pool.Remove(id);
            }
            return flag;
        }

        public void DeleteAllIds(IdIteratorDelegate callback)
        {
            Dictionary<ushort, ushort> dictionary = new Dictionary<ushort, ushort>(0x65);
            Dictionary<ushort, ushort> dictionary2 = null;
            lock (this.m_lock)
            {
                dictionary2 = this.m_pool;
                this.m_pool = dictionary;
            }
            if (callback != null)
            {
                foreach (ushort num in dictionary2.Keys)
                {
                    callback(num);
                }
            }
        }

        public void IterateAllIds(IdIteratorDelegate callback)
        {
            ushort[] array = null;
            lock (this.m_lock)
            {
                array = new ushort[this.m_pool.Count];
                this.m_pool.Keys.CopyTo(array, 0);
            }
            if (callback != null)
            {
                foreach (ushort num in array)
                {
                    callback(num);
                }
            }
        }
    }
}
