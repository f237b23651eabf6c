using System;
using System.Collections.Generic;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// Records string keys to detect repeat actions; null is a valid key of its own, and keys are
    /// never removed.
    /// </summary>
    public class Once
    {
        /// <summary>
        ///     This method checks if something with this key has already been done.
        ///     It's thread safe.
        /// </summary>
        /// <param name="s">Key (uniquifier)</param>
        /// <returns>true if this key has already been registered</returns>
        public bool CheckSafe(string s = null)
        {
            // All safe methods share one lock, so a check never sees a half-finished registration.
            lock (_sync)
            {
                return Check(s);
            }
        }


        /// <summary>
        ///     This method checks if something with this key has already been done
        ///     and registers it if it hasn't. It's thread safe.
        /// </summary>
        /// <param name="s">Key (uniquifier)</param>
        /// <returns>true if this key has already been registered</returns>
        public bool RegisterSafe(string s = null)
        {
            lock (_sync)
            {
                return Register(s);
            }
        }

        /// <summary>
        ///     This method ensures that something has not been done for this key
        ///     and registers it if it hasn't. It's thread safe.
        ///     Throws an *InvalidOperationException*
        /// </summary>
        /// <param name="s">key, uniquifier</param>
        public void EnsureOnceSafe(string s = null)
        {
            // Registration and the repeat check happen atomically inside RegisterSafe, so only the
            // first caller for a key gets through.
            if (RegisterSafe(s))
            {
                // A null key is reported as "EnsureOnce" in the message.
                throw new InvalidOperationException((s ?? "EnsureOnce") + " may not be called more than one time");
            }
        }

        private readonly List<String> _items = new List<String>();
        private readonly object _sync = new object();

        /// <summary>
        ///     This method checks if something with this key has already been done.
        ///     It's *NOT* thread safe.
        /// </summary>
        /// <param name="s">Key (uniquifier)</param>
        /// <returns>true if this key has already been registered</returns>
        public bool Check(string s = null)
        {
            // Lookup is a linear scan and is case-sensitive, so "A" and "a" are different keys.
            return _items.Contains(s);
        }

        /// <summary>
        ///     This method checks if something with this key has already been done
        ///     and registers it if it hasn't. It's *NOT* thread safe.
        /// </summary>
        /// <param name="s">Key (uniquifier)</param>
        /// <returns>true if this key has already been registered</returns>
        public bool Register(string s = null)
        {
            // Check and Add are separate steps, so concurrent callers must use the Safe variants
            // to avoid duplicate keys.
            if (Check(s))
            {
                return true;
            }

            _items.Add(s);
            return false;
        }

        /// <summary>
        ///     This method ensures that something has not been done for this key
        ///     and registers it if it hasn't. It's *NOT* thread safe.
        ///     Throws an *InvalidOperationException*.
        /// </summary>
        /// <param name="s">key, uniquifier</param>
        public void EnsureOnce(string s = null)
        {
            if (Register(s))
            {
                throw new InvalidOperationException((s ?? "EnsureOnce") + " may not be called more than one time");
            }
        }
    }
}
