/*
 * Tracks which journaled share-listing operation is in flight by keeping a small JSON pointer file
 * in the data directory, so that a repeated request with the same body resumes that operation
 * instead of submitting a new one. Each method first takes a named mutex derived from the pointer
 * path. It then rejects an oversized or reparse-point pointer and checks the pointer against the
 * journal record. StartOrResume either returns the recorded operation id or submits through
 * JobClient and writes a fresh pointer. TryComplete deletes the pointer only after the journal
 * reports success, and Discard and DiscardOperation delete it only while it still names the given
 * operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Feedback;
namespace Licensing
{
    internal sealed class ListingJobPointer
    {
        private readonly string pointerPath;
        private readonly OperationJournal journal;
        internal ListingJobPointer(string dataDirectory)
        {
            // The path is made absolute because the mutex name is hashed from it, so relative and
            // absolute spellings of the same directory share one lock.
            this.pointerPath=Path.Combine(Path.GetFullPath(dataDirectory),"listing-operation.json");
            this.journal=new OperationJournal(dataDirectory);
        }
        /// <summary>
        /// Returns an existing operation id when the pointer's body hash, journal body, binding and
        /// endpoint all line up; otherwise submits a new listing job and overwrites the pointer.
        /// </summary>
        internal string StartOrResume(LicenseSelectionStore.SelectionState selection,Dictionary<string,object> body,bool allowEndpointMove=false,bool allowRebind=false)
        {
            // g is the SHA-256 of the serialized caller body, later matched against the pointer's
            // body_hash and against the journaled body.
            var g=ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(body)));
            // The path is upper-cased before hashing so differently cased spellings map to one
            // mutex name; the Local prefix scopes the mutex to the session.
            using(var h=new Mutex(false,"Local\\Wangpan.Listing."+ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(this.pointerPath.ToUpperInvariant()))))
            {
                var i=false;
                // An abandoned mutex still grants ownership, so it counts as acquired; a plain
                // five-second timeout aborts with an IOException.
                try{i=h.WaitOne(TimeSpan.FromSeconds(5));}catch(AbandonedMutexException){i=true;}
                if(!i) throw new IOException("另一个客户端正在读取分享");
                try
                {
                    if(File.Exists(this.pointerPath))
                    {
                        if((File.GetAttributes(this.pointerPath)&FileAttributes.ReparsePoint)!=0) throw new IOException("目录作业指针不可重定向");
                        string j;
                        using(var k=new FileStream(this.pointerPath,FileMode.Open,FileAccess.Read,FileShare.Read))
                        {
                            // Length is checked before reading, and the decoded byte count again
                            // after, with a strict UTF-8 decoder that throws on invalid bytes.
                            if(k.Length>2048) throw new IOException("目录作业指针过大");
                            using(var l=new StreamReader(k,new UTF8Encoding(false,true),false)) j=l.ReadToEnd();
                            if(Encoding.UTF8.GetByteCount(j)>2048) throw new IOException("目录作业指针过大");
                        }
                        var m=JsonHelper.DeserializeJson(j);
                        // The pointer must hold exactly four keys and schema must be the integer
                        // 1.
                        if(m==null||m.Count!=4||!m.TryGetValue("schema",out var n)||!(n is int version)||version!=1) throw new IOException("目录作业指针格式不合法");
                        var o=this.journal.LoadOperation(JsonHelper.GetString(m,"operation"));
                        if(o.Route!="/v2/shares/list") throw new IOException("目录操作类型不一致");
                        // A different body hash skips resumption entirely and falls through to
                        // submitting a new job, which replaces the pointer.
                        if(JsonHelper.GetString(m,"body_hash")==g)
                        {
                            var p=JsonHelper.DeserializeJson(new UTF8Encoding(false,true).GetString(o.Body));
                            p.Remove("operation_id");
                            // The journaled body is hashed without operation_id so it can be
                            // compared with g, computed from the caller's body.
                            if(ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(p)))!=g) throw new IOException("原目录作业正文不一致");
                            // A binding mismatch rethrows unless allowRebind is set; in that case
                            // q becomes false and a new job is submitted instead.
                            var q=true;try{o.Identity.EnsureSameBinding(selection.Binding);}catch(InvalidOperationException){if(!allowRebind) throw;q=false;}
                            if(q)
                            {
                                if(JsonHelper.GetString(m,"endpoint")!=selection.Endpoint)
                                {
                                    if(!allowEndpointMove) throw new IOException("原目录作业服务已变化");
                                    // With allowEndpointMove the same operation is kept and only
                                    // the pointer's endpoint field is rewritten.
                                    m["endpoint"]=selection.Endpoint;JsonHelper.WriteAllTextAtomic(this.pointerPath,JsonHelper.SerializeJson(m));
                                }
                                return o.OperationId;
                            }
                        }
                    }
                    string r=new JobClient(this.journal,selection.Binding).Submit("/v2/shares/list",body);
                    // The pointer is written only after Submit returns, so a failed submission
                    // leaves any previous pointer in place.
                    string w=pointerPath;var s=new Dictionary<string,object>();s.Add("schema",1);s.Add("operation",r);s.Add("endpoint",selection.Endpoint);s.Add("body_hash",g);JsonHelper.WriteAllTextAtomic(w,JsonHelper.SerializeJson((object)s));
                    return r;
                }
                finally{if(i) h.ReleaseMutex();}
            }
        }
        internal void Discard(string operationId) { this.RemovePointer(operationId); }
        internal void DiscardOperation(string operationId) { this.RemovePointer(operationId); }
        /// <summary>
        /// Returns false when there is no pointer or it names another operation, and throws when
        /// the pointer is malformed or the journal has not recorded success.
        /// </summary>
        internal bool TryComplete(string operationId)
        {
            using(var mutex=new Mutex(false,"Local\\Wangpan.Listing."+ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(this.pointerPath.ToUpperInvariant()))))
            {
                var acquired=false;
                try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(5));}catch(AbandonedMutexException){acquired=true;}
                if(!acquired) throw new IOException("目录作业正在被修改");
                try
                {
                    if(!File.Exists(this.pointerPath)) return false;
                    if(new FileInfo(this.pointerPath).Length>2048||(File.GetAttributes(this.pointerPath)&FileAttributes.ReparsePoint)!=0) throw new IOException("目录作业指针不合法");
                    var pointer=JsonHelper.DeserializeJson(File.ReadAllText(this.pointerPath));
                    if(JsonHelper.GetString(pointer,"operation")!=operationId) return false;
                    var record=this.journal.LoadOperation(operationId);
                    var body=JsonHelper.DeserializeJson(new UTF8Encoding(false,true).GetString(record.Body));body.Remove("operation_id");
                    // The endpoint must equal its own canonical form from ServiceEndpoint without
                    // the trailing slash, and body_hash must match the journaled body minus
                    // operation_id.
                    if(pointer.Count!=4||!pointer.TryGetValue("schema",out var schema)||!(schema is int version)||version!=1||new ServiceEndpoint(JsonHelper.GetString(pointer,"endpoint"),false).ServiceUri.AbsoluteUri.TrimEnd('/')!=JsonHelper.GetString(pointer,"endpoint")||JsonHelper.GetString(pointer,"body_hash")!=ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(body)))) throw new IOException("目录作业指针不合法");
                    if(record.Route!="/v2/shares/list"||this.journal.GetTerminalStatus(operationId)!="succeeded") throw new IOException("目录查询尚未确认成功");
                    File.Delete(this.pointerPath);
                    return true;
                }
                finally{if(acquired) mutex.ReleaseMutex();}
            }
        }
        private void RemovePointer(string operationId)
        {
            using(var mutex=new Mutex(false,"Local\\Wangpan.Listing."+ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(this.pointerPath.ToUpperInvariant()))))
            {
                var acquired=false;
                try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(5));}catch(AbandonedMutexException){acquired=true;}
                if(!acquired) throw new IOException("目录作业正在被修改");
                try
                {
                    if(!File.Exists(this.pointerPath)) return;
                    if(new FileInfo(this.pointerPath).Length>2048||(File.GetAttributes(this.pointerPath)&FileAttributes.ReparsePoint)!=0) throw new IOException("目录作业指针不合法");
                    var pointer=JsonHelper.DeserializeJson(File.ReadAllText(this.pointerPath));
                    // Unlike TryComplete, a pointer naming a different operation is an error here
                    // rather than a false result.
                    if(JsonHelper.GetString(pointer,"operation")!=operationId) throw new IOException("目录作业已被其他操作替换");
                    File.Delete(this.pointerPath);
                }
                finally{if(acquired) mutex.ReleaseMutex();}
            }
        }
    }
}
