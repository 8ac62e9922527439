/*
 * Tracks a generation and a pending flag per key and answers whether a hash may be treated as
 * current for the owning account; other accounts always count as current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Sharing;

namespace App.Media
{
    internal sealed class RevisionTracker
    {
        private readonly string owner;
        private readonly Dictionary<string, RevisionEntry> states = new Dictionary<string, RevisionEntry>();

        internal RevisionTracker(string account)
        {
            owner = account;
        }

        internal void Record(string account, int generation, bool pending)
        {
            RevisionEntry current;
            // Keeps the highest generation, and an equal one overwrites: after (3, pending), a
            // call with 2 is ignored, but 3 with pending false clears the flag.
            if (!states.TryGetValue(account, out current) || generation >= current.Revision)
                states[account] = new RevisionEntry { Revision = generation, Pending = pending };
        }

        internal bool HasPending { get { return states.Values.Any(state => state.Pending); } }

        internal bool IsRevisionCurrent(string account, string hash)
        {
            if (account != owner) return true;
            // A blank hash is current only when no tracked entry is pending.
            if (string.IsNullOrWhiteSpace(hash)) return !HasPending;
            string digest;
            // Entries are looked up by this digest, so Record must use the same key; a hash that
            // normalization rejects counts as current.
            try { digest = Protocol.Sha256Hex(Encoding.ASCII.GetBytes(Protocol.NormalizeActivationCode(hash))); }
            catch (ArgumentException) { return true; }
            RevisionEntry exact;
            return !states.TryGetValue(digest, out exact) || !exact.Pending;
        }

        private sealed class RevisionEntry
        {
            internal int Revision;
            internal bool Pending;
        }
    }
}
