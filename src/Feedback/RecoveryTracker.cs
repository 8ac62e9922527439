/*
 * Tracks, in memory for one endpoint, each id's latest version and pending state, and decides
 * whether an activation code's operation may proceed.
 */
using System;
using System.Collections.Generic;

namespace Feedback{
    internal sealed class RecoveryTracker{
        private readonly string _endpoint;
        private readonly Dictionary<string,RecoveryEntry> _entries=new Dictionary<string,RecoveryEntry>();
        internal RecoveryTracker(string endpoint){_endpoint=endpoint;}
        /// <summary>
        /// Lower versions are ignored; an equal version replaces the entry.
        /// </summary>
        internal void Record(string id,int version,bool pending){
            RecoveryEntry mark;
            if(!_entries.TryGetValue(id,out mark)||version>=mark.Revision){_entries[id]=new RecoveryEntry{Revision=version,Pending=pending};}
        }
        internal bool HasPending{get{foreach(RecoveryEntry mark in _entries.Values){if(mark.Pending)return true;}return false;}}
        /// <summary>
        /// Other endpoints and invalid codes are allowed; a blank code is blocked by any pending
        /// entry, otherwise only by a pending entry under the code's normalized hash.
        /// </summary>
        internal bool AllowsOperation(string endpoint,string expectedHex){
            if(endpoint!=_endpoint)return true;
            if(String.IsNullOrWhiteSpace(expectedHex))return !HasPending;
            string actual;
            try{actual=ActivationProtocol.HashSha256Hex(System.Text.Encoding.ASCII.GetBytes(ActivationProtocol.NormalizeActivationCode(expectedHex)));}
            catch(ArgumentException){return true;}
            RecoveryEntry mark;
            if(_entries.TryGetValue(actual,out mark)){return !mark.Pending;}
            return true;
        }
        private sealed class RecoveryEntry{
            internal int Revision;
            internal bool Pending;
        }
    }
}
