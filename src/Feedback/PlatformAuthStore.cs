/*
 * Stores per-provider platform authorizations in one JSON file, with small recovery-intent files
 * beside it. Every read and write runs under a named mutex derived from the file's full path.
 * Reads reject anything outside the exact shape the writer produces. Associate compares a caller's
 * revision with the stored one and writes a fresh random revision, so a stale
 * PlatformAuthorization is refused. Authorized work runs inside that lock after re-checking the
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Licensing;

namespace Feedback{
    internal sealed class PlatformAuthStore{
        private readonly string _path;
        internal PlatformAuthStore(string path){
            // A full path gives one mutex name for relative and absolute spellings of the same
            // file.
            _path=Path.GetFullPath(path);
        }
        private T Transaction<T>(Func<T> work){
            T result;
            if(!Transaction(work,TimeSpan.FromSeconds(5),out result)){throw new IOException("另一客户端正在更新平台授权");}
            return result;
        }
        /// <summary>
        /// Returns false with a default result if the timeout passes first. Hashing the upper-cased
        /// path shares one mutex across case-only path differences. RestoreRecoveryRevision
        /// re-enters Transaction from inside work; a thread can wait again on a Windows mutex it
        /// owns, and each acquisition is released by its own finally.
        /// </summary>
        private bool Transaction<T>(Func<T> work,TimeSpan timeout,out T result){
            string name="Local\\Wangpan.Platforms."+ActivationProtocol.HashSha256Hex(Encoding.UTF8.GetBytes(_path.ToUpperInvariant()));
            using(Mutex mutex=new Mutex(false,name)){
                bool acquired=false;
                try{
                    try{acquired=mutex.WaitOne(timeout);}
                    catch(AbandonedMutexException){acquired=true;}
                    if(!acquired){result=default(T);return false;}
                    result=work();
                    return true;
                }finally{if(acquired)mutex.ReleaseMutex();}
            }
        }
        /// <summary>
        /// Maps each accepted id to its fixed type and throws for any other id; callers also use it
        /// as plain id validation.
        /// </summary>
        private static string TypeFor(string id){
            if(id=="baidu")return "drive";
            if(id=="bilibili")return "video";
            throw new IOException("未知授权平台");
        }
        /// <summary>
        /// Turns parsing and cast failures from malformed content into one IOException that keeps
        /// the inner exception; other exceptions pass unchanged.
        /// </summary>
        private List<PlatformAuthorization> Records(){
            try{return ReadRecords();}
            catch(Exception ex){
                if(ex is ArgumentException||ex is InvalidCastException||ex is KeyNotFoundException||ex is InvalidOperationException||ex is FormatException||ex is OverflowException||ex is UnauthorizedAccessException){throw new IOException("平台授权格式不合法",ex);}
                throw;
            }
        }
        private List<PlatformAuthorization> ReadRecords(){
            if(!File.Exists(_path))return new List<PlatformAuthorization>();
            if((File.GetAttributes(_path)&FileAttributes.ReparsePoint)!=0)throw new IOException("平台授权文件不可重定向");
            byte[] data;
            using(FileStream stream=File.OpenRead(_path)){
                // Caps the file at 64 KiB before allocating a buffer of its length.
                if(stream.Length>65536L)throw new IOException("平台授权文件过大");
                data=new byte[(int)stream.Length];
                int offset=0;
                while(offset<data.Length){
                    int count=stream.Read(data,offset,data.Length-offset);
                    if(count<=0)break;
                    offset+=count;
                }
                if(offset!=data.Length)throw new IOException("平台授权读取不完整");
            }
            // The strict decoder throws ArgumentException on invalid UTF-8, which Records reports
            // as a format error.
            object decoded=JsonHelper.DeserializeJson(new UTF8Encoding(false,true).GetString(data));
            Dictionary<string,object> root=decoded as Dictionary<string,object>;
            object schemaValue;
            if(root==null||root.Count!=2||!root.TryGetValue("schema",out schemaValue)||!(schemaValue is int)||(int)schemaValue!=1){throw new IOException("平台授权格式不合法");}
            object registryValue;
            // Strings and objects are also enumerable, so they are rejected to require a JSON
            // array.
            if(!root.TryGetValue("platforms",out registryValue)||!(registryValue is System.Collections.IEnumerable)||registryValue is string||registryValue is System.Collections.IDictionary){throw new IOException("平台授权格式不合法");}
            List<PlatformAuthorization> records=new List<PlatformAuthorization>();
            HashSet<string> ids=new HashSet<string>();
            foreach(object item in (System.Collections.IEnumerable)registryValue){
                Dictionary<string,object> row=item as Dictionary<string,object>;
                if(row==null)throw new IOException("平台授权条目不合法");
                string id=JsonHelper.GetString(row,"provider_id");
                string revision=JsonHelper.GetString(row,"revision");
                bool hasRecovery=row.ContainsKey("recovery_operation");
                string recoveryOperation=hasRecovery?JsonHelper.GetString(row,"recovery_operation"):null;
                // Rows must have exactly the eight keys Associate writes, nine with
                // recovery_operation, a unique id, the type TypeFor gives, and an integer binding.
                if(row.Count!=(hasRecovery?9:8)||!ids.Add(id)||JsonHelper.GetString(row,"provider_type")!=TypeFor(id)||!row.ContainsKey("binding")||(!(row["binding"] is int)&&!(row["binding"] is long))){throw new IOException("平台授权条目不合法");}
                // These LicenseBinding objects are discarded; only whether construction throws
                // matters.
                if(hasRecovery){new LicenseBinding(recoveryOperation,recoveryOperation,recoveryOperation,1L);}
                new LicenseBinding(revision,revision,revision,1L);
                records.Add(new PlatformAuthorization(id,TypeFor(id),revision,new LicenseSelectionStore.SelectionState(JsonHelper.GetString(row,"endpoint"),new LicenseBinding(JsonHelper.GetString(row,"instance"),JsonHelper.GetString(row,"license"),JsonHelper.GetString(row,"device"),Convert.ToInt64(row["binding"]))),recoveryOperation));
            }
            return records;
        }
        internal PlatformAuthorization[] GetAuthorizations(){return Transaction<PlatformAuthorization[]>(ReadSnapshot);}
        /// <summary>
        /// For a store at auth.json and operation abc this yields auth.json.recovery-abc.json.
        /// </summary>
        private string RecoveryPath(string operation){new LicenseBinding(operation,operation,operation,1L);return _path+".recovery-"+operation+".json";}
        /// <summary>
        /// Returns null when absent. A present intent must be a regular file of at most 4096 bytes
        /// holding only endpoint and revisions, the endpoint already normalized, and each revision
        /// keyed by a known id with a string value.
        /// </summary>
        private Dictionary<string,object> ReadRecoveryIntent(string operation){
            string path=RecoveryPath(operation);
            if(!File.Exists(path))return null;
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>4096L)throw new IOException("恢复意图文件不合法");
            Dictionary<string,object> value=JsonHelper.DeserializeJson(File.ReadAllText(path,new UTF8Encoding(false,true)));
            if(value.Count!=2||!value.ContainsKey("endpoint")||!value.ContainsKey("revisions")){throw new IOException("恢复意图格式不合法");}
            string endpoint=JsonHelper.GetString(value,"endpoint");
            if(new ServiceEndpoint(endpoint,false).ServiceUri.AbsoluteUri.TrimEnd('/')!=endpoint)throw new IOException("恢复意图地址不合法");
            Dictionary<string,object> revisions=JsonHelper.GetObject(value,"revisions");
            foreach(KeyValuePair<string,object> pair in revisions){
                TypeFor(pair.Key);
                string revision=pair.Value as string;
                if(revision==null){throw new IOException("恢复意图修订不合法");}
                new LicenseBinding(revision,revision,revision,1L);
            }
            return value;
        }
        /// <summary>
        /// Repeating an operation already begun is a no-op when the endpoint matches and throws
        /// when it differs, so the first snapshot is never overwritten.
        /// </summary>
        internal void BeginRecovery(string operation,string endpoint,PlatformAuthorization[] snapshot){
            string normalized=new ServiceEndpoint(endpoint,false).ServiceUri.AbsoluteUri.TrimEnd('/');
            Transaction<bool>(delegate{
                Dictionary<string,object> existing=ReadRecoveryIntent(operation);
                if(existing!=null){if(JsonHelper.GetString(existing,"endpoint")!=normalized)throw new IOException("恢复申请地址不一致");return true;}
                Dictionary<string,object> revisions=new Dictionary<string,object>();
                foreach(PlatformAuthorization item in snapshot){revisions.Add(item.ProviderId,item.Revision);}
                string path=RecoveryPath(operation);
                JsonHelper.WriteAllTextAtomic(path,JsonHelper.SerializeJson(new Dictionary<string,object>{{"endpoint",normalized},{"revisions",revisions}}));
                return true;
            });
        }
        /// <summary>
        /// The stored endpoint is normalized, so only a normalized argument can match.
        /// </summary>
        internal bool HasRecoveryIntent(string operation,string endpoint){
            return Transaction<bool>(delegate{Dictionary<string,object> value=ReadRecoveryIntent(operation);return value!=null&&JsonHelper.GetString(value,"endpoint")==endpoint;});
        }
        /// <summary>
        /// Saves with the revision recorded when recovery began, or an empty one if the provider
        /// had no record then, which Associate accepts only while none exists.
        /// </summary>
        internal bool RestoreRecoveryRevision(string operation,string endpoint,string id,string type,LicenseBinding binding){
            return Transaction<bool>(delegate{
                Dictionary<string,object> intent=ReadRecoveryIntent(operation);
                if(intent==null||JsonHelper.GetString(intent,"endpoint")!=endpoint){return false;}
                Dictionary<string,object> revisions=JsonHelper.GetObject(intent,"revisions");
                string revision=revisions.ContainsKey(id)?JsonHelper.GetString(revisions,id):"";
                return SaveAuthorizationWithRecovery(id,type,new LicenseSelectionStore.SelectionState(endpoint,binding),revision,operation);
            });
        }
        private PlatformAuthorization[] ReadSnapshot(){
            return Records().ToArray();
        }
        internal PlatformAuthorization ResolveAuthorization(string id,LicenseSelectionStore.SelectionState binding){
            PlatformAuthorization record=FindAuthorization(id);
            if(binding==null||record.Binding.Endpoint!=binding.Endpoint)throw new IOException("授权服务已变化，请重新读取分享");
            try{binding.Binding.EnsureSameBinding(record.Binding.Binding);}catch(InvalidOperationException){throw new IOException("请使用当前授权重新读取分享");}
            return record;
        }
        /// <summary>
        /// Must run inside Transaction: throws AuthorizationChangedException unless the stored
        /// revision, binding and endpoint still equal record's, then runs work under the lock.
        /// Since every save issues a new revision, any later save makes this fail.
        /// </summary>
        private T Authorize<T>(PlatformAuthorization record,Func<T> work){
            if(record==null||work==null)throw new ArgumentException();
            PlatformAuthorization current=Records().SingleOrDefault(delegate(PlatformAuthorization candidate){return candidate.ProviderId==record.ProviderId;});
            if(current==null||current.Revision!=record.Revision){throw new AuthorizationChangedException();}
            try{record.Binding.Binding.EnsureSameBinding(current.Binding.Binding);}
            catch(InvalidOperationException){throw new AuthorizationChangedException();}
            if(record.Binding.Endpoint!=current.Binding.Endpoint)throw new AuthorizationChangedException();
            return work();
        }
        internal T UseAuthorization<T>(PlatformAuthorization record,Func<T> work){
            return Transaction<T>(delegate{return Authorize(record,work);});
        }
        /// <summary>
        /// A zero timeout returns false at once if the lock is held elsewhere.
        /// </summary>
        internal bool TryUseAuthorization<T>(PlatformAuthorization record,Func<T> work,out T result){
            return Transaction<T>(delegate{return Authorize(record,work);},TimeSpan.Zero,out result);
        }
        internal PlatformAuthorization FindAuthorization(string id){
            TypeFor(id);
            return Transaction<PlatformAuthorization>(delegate{
                PlatformAuthorization record=Records().SingleOrDefault(delegate(PlatformAuthorization candidate){return candidate.ProviderId==id;});
                if(record==null)throw new IOException("请先选择授权");
                return record;
            });
        }
        internal bool SaveAuthorization(string id,string type,LicenseSelectionStore.SelectionState endpoint,string revision){return Associate(id,type,endpoint,revision,null);}
        internal bool SaveAuthorizationWithRecovery(string id,string type,LicenseSelectionStore.SelectionState endpoint,string revision,string recoveryOperation){
            new LicenseBinding(recoveryOperation,recoveryOperation,recoveryOperation,1L);
            return Associate(id,type,endpoint,revision,recoveryOperation);
        }
        /// <summary>
        /// Optimistic update: proceeds only when suppliedRevision equals the stored revision, or an
        /// empty one when none exists. Two callers holding r1: the first saves and gets a new
        /// revision, so the second gets false.
        /// </summary>
        private bool Associate(string id,string type,LicenseSelectionStore.SelectionState endpoint,string suppliedRevision,string recoveryOperation){
            if(type!=TypeFor(id)||endpoint==null||suppliedRevision==null){throw new ArgumentException();}
            return Transaction<bool>(delegate{
                List<PlatformAuthorization> records=Records();
                PlatformAuthorization replayed=records.SingleOrDefault(delegate(PlatformAuthorization candidate){return candidate.ProviderId==id;});
                // A replayed recovery operation returns true without writing once binding and
                // endpoint match; a mismatch throws.
                if(recoveryOperation!=null&&replayed!=null&&replayed.RecoveryOperation==recoveryOperation){
                    replayed.Binding.Binding.EnsureSameBinding(endpoint.Binding);
                    if(replayed.Binding.Endpoint!=endpoint.Endpoint)throw new IOException("恢复操作服务地址不一致");
                    return true;
                }
                string current=replayed==null?"":replayed.Revision;
                if(current!=suppliedRevision){return false;}
                records.RemoveAll(delegate(PlatformAuthorization candidate){return candidate.ProviderId==id;});
                records.Add(new PlatformAuthorization(id,type,Guid.NewGuid().ToString("N"),endpoint,recoveryOperation));
                // Ordinal sorting by id makes the same records always serialize to the same file.
                Dictionary<string,object>[] rows=records.OrderBy(delegate(PlatformAuthorization entry){return entry.ProviderId;},StringComparer.Ordinal).Select(delegate(PlatformAuthorization entry){return (Dictionary<string,object>)new Dictionary<string,object>{{"provider_id",entry.ProviderId},{"provider_type",entry.ProviderType},{"revision",entry.Revision},{"endpoint",entry.Binding.Endpoint},{"instance",entry.Binding.Binding.InstanceId},{"license",entry.Binding.Binding.LicenseId},{"device",entry.Binding.Binding.DeviceId},{"binding",entry.Binding.Binding.BindingVersion}};}).ToArray();
                // recovery_operation is added only when set, keeping rows at the eight or nine
                // keys ReadRecords allows.
                foreach(Dictionary<string,object> candidateRow in rows){PlatformAuthorization candidate=records.Single(delegate(PlatformAuthorization row){return row.ProviderId==JsonHelper.GetString(candidateRow,"provider_id");});if(candidate.RecoveryOperation!=null)candidateRow["recovery_operation"]=candidate.RecoveryOperation;}
                JsonHelper.WriteAllTextAtomic(_path,JsonHelper.SerializeJson(new Dictionary<string,object>{{"schema",1},{"platforms",rows}}));
                return true;
            });
        }
        /// <summary>
        /// Revision identifies the save a snapshot came from and is what Authorize and Associate
        /// compare.
        /// </summary>
        internal sealed class PlatformAuthorization{
            internal readonly string ProviderId;
            internal readonly string ProviderType;
            internal readonly string Revision;
            internal readonly string RecoveryOperation;
            internal readonly LicenseSelectionStore.SelectionState Binding;
            internal PlatformAuthorization(string id,string type,string revision,LicenseSelectionStore.SelectionState endpoint,string recoveryOperation=null){ProviderId=id;ProviderType=type;Revision=revision;Binding=endpoint;RecoveryOperation=recoveryOperation;}
        }
        internal sealed class AuthorizationChangedException:IOException{internal AuthorizationChangedException():base("授权已更换，请重新查询后再加入下载。"){}}
    }
}
