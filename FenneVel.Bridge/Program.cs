/*
 * Relays standard input and output to a local named pipe in both directions until either stream
 * ends.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using FenneVel.Control;

internal class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            // Only the exact arguments "--pipe name" override the default pipe name.
            var pipeName = args is ["--pipe", var name] ? name : ControlTools.PipeName;
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Times out after 5000 ms, throwing into the catch below.
            await pipe.ConnectAsync(5000);
            using var cancel = new CancellationTokenSource();
            var stdin = Console.OpenStandardInput();
            var stdout = Console.OpenStandardOutput();
            var toAgent = stdin.CopyToAsync(pipe, cancel.Token);
            var fromAgent = pipe.CopyToAsync(stdout, cancel.Token);
            // The first copy to finish ends the session; cancelling and disposing the pipe stop
            // the other.
            await Task.WhenAny(toAgent, fromAgent);
            cancel.Cancel();
            pipe.Dispose();
            // Errors from that stop are expected and ignored.
            try { await fromAgent; }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync("青鸟内部工具未连接：请通过标准版的“连接 Agent”页面建立连接。" + exception.Message);
            Environment.ExitCode = 1;
            return;
        }
    }
}
