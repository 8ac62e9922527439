/*
 * Saves a job body under a new operation id in the journal before anything is sent, then later
 * drives that saved record to a result. Submit stores the request with the current binding.
 * ExecuteAsync reloads the record, checks that the record, this client and the download session
 * share one binding, and resumes the remote job. Responses are polled through ParseResult until it
 * returns a result or throws.
 */
namespace Licensing;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

/// <summary>
/// 作业发送器。操作编号先持久化再投递；中断后沿用同一编号继续查询。
/// </summary>
internal sealed class JobClient
{
    private readonly OperationJournal journal;

    private readonly LicenseBinding binding;

    internal JobClient(OperationJournal operationJournal, LicenseBinding licenseBinding)
    {
        if (operationJournal == null || licenseBinding == null)
        {
            throw new ArgumentException();
        }

        journal = operationJournal;
        binding = licenseBinding;
    }

    /// <summary>
    /// 登记作业并返回操作编号。
    /// 操作编号先记后发，业务字段不可覆盖保留字段 operation_id。
    /// </summary>
    internal string Submit(string route, Dictionary<string, object> fields)
    {
        // Rejecting a caller-supplied operation_id keeps the id in the body equal to the one
        // journaled and returned, so a resume queries the same operation.
        if (fields == null || fields.ContainsKey("operation_id"))
        {
            throw new ArgumentException("不能覆盖原操作编号");
        }

        string operationId = Guid.NewGuid().ToString("N");
        // operation_id is added to this round-tripped dictionary, not to fields, so the caller's
        // dictionary is left unchanged.
        Dictionary<string, object> body = JsonHelper.DeserializeJson(JsonHelper.SerializeJson(fields));
        body.Add("operation_id", operationId);
        // The record is saved before the id is returned, so every id a caller receives already has
        // a journal entry to resume from.
        journal.SaveOperation(new OperationJournal.OperationRecord(binding, operationId, route, System.Text.Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(body))));
        return operationId;
    }

    /// <summary>
    /// 提交作业（已有作业编号时改为查询）并轮询等待结果。
    /// </summary>
    internal async Task<Dictionary<string, object>> ExecuteAsync(string b, DownloadSession c, CancellationToken d)
    {
        OperationJournal.OperationRecord e = journal.LoadOperation(b);
        // Both binding checks run before any network call.
        binding.EnsureSameBinding(e.Identity);
        c.Binding.EnsureSameBinding(binding);
        RemoteJob job = RemoteJob.Resume(c, journal, b);
        Stopwatch g = Stopwatch.StartNew();
        d.ThrowIfCancellationRequested();
        Dictionary<string, object> h;
        // A non-empty JobId means an earlier run already submitted, so only a query is sent and
        // the job is not created twice.
        if (job.JobId.Length != 0)
        {
            h = await job.QueryAsync(d);
        }
        else
        {
            h = await job.SubmitAsync(d);
        }

        Dictionary<string, object> i = h;
        while (true)
        {
            d.ThrowIfCancellationRequested();
            Dictionary<string, object> j = ParseResult(i);
            if (j != null)
            {
                return j;
            }

            // The stopwatch started before the first request, so the one-hour limit includes
            // submission; nothing here removes the journal record, so a later call can resume.
            if (g.Elapsed >= TimeSpan.FromHours(1.0))
            {
                throw new IOException("作业仍在处理，请使用原作业继续查询");
            }

            // The wait honors cancellation, so cancelling mid-delay ends the loop with an
            // exception.
            await Task.Delay(1100, d);
            i = await job.QueryAsync(d);
        }
    }

    /// <summary>
    /// 解析作业状态：succeeded 返回结果，blocked/failed 抛出对应异常，
    /// queued/running 返回 null 以继续轮询。
    /// </summary>
    internal static Dictionary<string, object> ParseResult(Dictionary<string, object> response)
    {
        string status = JsonHelper.GetString(response, "status");
        // blocked_reason is checked before status, so it wins even over succeeded: succeeded with
        // result_expired gives ResultExpiredException, and any other reason string gives
        // ApiException 403.
        if (response.TryGetValue("blocked_reason", out object blockedReason) && blockedReason != null)
        {
            if (!(blockedReason is string))
            {
                throw new IOException("作业阻断原因类型不合法");
            }

            if (status == "succeeded" && (string)blockedReason == "result_expired")
            {
                throw new ResultExpiredException();
            }

            throw new ApiException(403, (string)blockedReason, 0);
        }

        if (status == "failed")
        {
            throw new ServiceUnavailableException(JsonHelper.GetString(response, "error"));
        }

        if (status == "succeeded")
        {
            if (!response.TryGetValue("result", out object result) || !(result is Dictionary<string, object>))
            {
                throw new IOException("作业结果缺失");
            }

            return (Dictionary<string, object>)result;
        }

        // Only queued and running return null; any other status throws instead of polling forever.
        if (status != "queued" && status != "running")
        {
            throw new IOException("作业状态不合法");
        }

        return null;
    }
}

/// <summary>
/// A succeeded job whose result has expired; callers start the job again once.
/// </summary>
internal sealed class ResultExpiredException : IOException
{
    internal ResultExpiredException() : base("作业结果已过期") { }
}
