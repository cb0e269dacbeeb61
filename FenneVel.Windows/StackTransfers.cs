using System.Net;
using System.Net.Http.Headers;

namespace FenneVel.Deployment;

/// <summary>
/// The installer's background download, written to models/FILE.partial and resumed from that
/// file's length with an HTTP Range request; the finished file is checked (GGUF header, the
/// source's SHA-256 when it has one) and renamed.
/// </summary>
public static class StackTransfers
{
    private static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static Transfer? current;

    /// <summary>Failed: the transfer ended without a model (error or abandon).</summary>
    public enum TransferPhase { Download, Verify, Finished, Failed }

    public sealed class Transfer
    {
        private readonly CancellationTokenSource abandon;
        private long received, total;
        private volatile bool abandoned;

        internal Transfer(ModelSource source, CancellationToken token)
        {
            Source = source;
            abandon = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        public ModelSource Source { get; }
        public string SourceUrl => Source.Url;
        public TransferPhase Phase { get; internal set; }
        public DateTime Started { get; } = DateTime.Now;
        public DateTime LastProgress { get; private set; } = DateTime.Now;
        /// <summary>No byte has arrived yet in this transfer.</summary>
        public bool NoByteGrace { get; private set; } = true;
        /// <summary>The transfer ended (finished, failed) or was abandoned.</summary>
        public bool Left => abandoned || Completion.IsCompleted;
        public long Received => Interlocked.Read(ref received);
        public long Total => Interlocked.Read(ref total);
        public double Percent => Total > 0 ? Received * 100.0 / Total : 0;
        /// <summary>Completes when the model file is in place; faults or cancels otherwise.</summary>
        public Task Completion { get; internal set; } = Task.CompletedTask;
        public string? Sha256 { get; internal set; }
        internal CancellationToken Token => abandon.Token;

        /// <summary>Stops the transfer; the .partial file stays for a later resume.</summary>
        public void Abandon()
        {
            abandoned = true;
            abandon.Cancel();
        }

        internal void Begin(long have, long length)
        {
            Interlocked.Exchange(ref received, have);
            Interlocked.Exchange(ref total, length);
        }

        internal void Add(int count)
        {
            Interlocked.Add(ref received, count);
            LastProgress = DateTime.Now;
            NoByteGrace = false;
        }
    }

    /// <summary>Starts downloading source into directory/models and returns at once.</summary>
    public static Transfer DownloadAsync(ModelSource source, string directory, CancellationToken token)
    {
        Transfer transfer = new(source, token);
        transfer.Completion = Task.Run(async () =>
        {
            try { await Run(transfer, Path.Combine(directory, "models")); }
            catch
            {
                transfer.Phase = TransferPhase.Failed;
                throw;
            }
        });
        current = transfer;
        return transfer;
    }

    /// <summary>Abandons and forgets the current transfer.</summary>
    public static void EndTransfer()
    {
        current?.Abandon();
        current = null;
    }

    private static async Task Run(Transfer transfer, string models)
    {
        CancellationToken token = transfer.Token;
        string target = Path.Combine(models, transfer.Source.FileName), partial = target + ".partial";
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        using HttpRequestMessage request = new(HttpMethod.Get, transfer.Source.Url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // 416: the partial file already holds the whole file.
        if (response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.EnsureSuccessStatusCode();
            // A server that ignores the Range header sends the whole file (200): start over.
            bool append = response.StatusCode == HttpStatusCode.PartialContent;
            if (!append) have = 0;
            long length = response.Content.Headers.ContentRange?.Length ?? (response.Content.Headers.ContentLength is long rest ? have + rest : 0);
            transfer.Begin(have, length);
            await using (FileStream file = new(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            await using (Stream body = await response.Content.ReadAsStreamAsync(token))
            {
                byte[] buffer = new byte[1 << 16];
                int read;
                while ((read = await body.ReadAsync(buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    transfer.Add(read);
                }
            }
            if (length > 0 && transfer.Received < length)
                throw new IOException("连接已中断，已下载的部分会保留，重试时继续下载。");
        }
        transfer.Phase = TransferPhase.Verify;
        if (!ModelStore.IsGguf(partial))
        {
            File.Delete(partial);
            throw new InvalidDataException("下载的文件不是 GGUF 模型，已删除。");
        }
        string hash = await ModelStore.Hash(partial, token);
        if (transfer.Source.Sha256.Length > 0 && hash != transfer.Source.Sha256)
        {
            File.Delete(partial);
            throw new InvalidDataException("模型文件校验失败，已删除。");
        }
        File.Move(partial, target, true);
        transfer.Sha256 = hash;
        transfer.Phase = TransferPhase.Finished;
    }
}
