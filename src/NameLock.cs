/*
 * Serializes work on case-insensitive names across all threads of the process by recording held
 * names in one static dictionary guarded by a monitor. Each constructor polls that dictionary
 * about every millisecond until its names are free, then claims them and returns. After 10 seconds
 * it gives up, prints a message and clears its names so Dispose releases nothing. Dispose removes
 * whatever names the instance holds, so instances are meant to be wrapped in using blocks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IxmeZo.Mseries.MetadataSrv
{
    // NameLock provides extremely simplistic named lock support.
    class NameLock : IDisposable
    {
        const int Timeout = 10000;   // 10 second timeout

        /// <summary>
        /// Keys are the lowercased names currently held; only whether a key is present is checked.
        /// </summary>
        static Dictionary<string, DateTime> _names = new Dictionary<string, DateTime>();
        static object _namesLock = new object();
        string _name = String.Empty;
        string _name2 = String.Empty;

        public NameLock(string name)
        {
            // Lowercasing makes "Foo" and "FOO" contend for the same entry, and a null name throws
            // here. An empty name is granted at once without entering the dictionary.
            _name = name.ToLower();
            WaitCount = 0;

            bool ok = false;
            // Never reset inside the loop, so the timeout runs from the first attempt, not the
            // latest one.
            DateTime lastTime = DateTime.Now;
            while (!ok)
            {
                lock (_namesLock)
                {
                    if (!_names.ContainsKey(_name))
                    {
                        ok = true;
                        if (!String.IsNullOrEmpty(_name))
                            _names.Add(_name, DateTime.Now);
                    }
                }
                if (!ok)
                {
                    if ((DateTime.Now - lastTime).TotalMilliseconds > Timeout)
                    {
                        break;
                    }
                    // Counts failed attempts; for example, 5 means the caller slept five times
                    // before getting the name.
                    ++WaitCount;
                    Thread.Sleep(1);
                }
            }
            if (!ok)
            {
                Console.WriteLine("    NameLock timed out for '{0}'", name);
                _name = String.Empty;
            }
        }

        public NameLock(string name, string name2)
        {
            _name = name.ToLower();
            _name2 = name2.ToLower();
            WaitCount = 0;

            bool ok = false;
            DateTime lastTime = DateTime.Now;
            while (!ok)
            {
                lock (_namesLock)
                {
                    // Both names must be free at once, so the pair is claimed together under the
                    // lock and a partial claim never happens.
                    if (!_names.ContainsKey(_name) && !_names.ContainsKey(_name2))
                    {
                        ok = true;
                        if (!String.IsNullOrEmpty(_name))
                            _names.Add(_name, DateTime.Now);
                        // Equal names are added only once. Dispose then removes the entry through
                        // _name, and removing the already absent _name2 does nothing.
                        if (!String.IsNullOrEmpty(_name2) && _name2 != _name)
                            _names.Add(_name2, DateTime.Now);
                    }
                }
                if (!ok)
                {
                    if ((DateTime.Now - lastTime).TotalMilliseconds > Timeout)
                    {
                        break;
                    }
                    ++WaitCount;
                    Thread.Sleep(1);
                }
            }

            if (!ok)
            {
                Console.WriteLine("    NameLock timed out for '{0}'", name);
                _name = _name2 = String.Empty;
            }
        }

        /// <summary>
        /// Removes the names that this instance obtained; a claim that timed out holds none.
        /// </summary>
        public void Dispose()
        {
            lock (_namesLock)
            {
                if (!String.IsNullOrEmpty(_name))
                    _names.Remove(_name);
                if (!String.IsNullOrEmpty(_name2))
                    _names.Remove(_name2);
            }
        }

        public int WaitCount { get; set; }
    };
}
