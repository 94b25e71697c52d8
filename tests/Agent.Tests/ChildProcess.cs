using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalralia.Agent.Tests;

// A built program of the project (a .dll beside the tests), started as its users start it, with its output kept.
// Under root it is started by setpriv without root's right to pass file permissions, so it meets them as a user does.
public sealed class ChildProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public ChildProcess(string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        if (Environment.IsPrivilegedProcess)
        {
            info.FileName = "setpriv";
            info.ArgumentList.Add("--bounding-set=-dac_override,-dac_read_search");
            info.ArgumentList.Add("dotnet");
        }
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_output) _output.AppendLine(e.Data);
        };
        _process.BeginOutputReadLine();
    }

    public StreamWriter Input => _process.StandardInput;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task<string> WaitForAsync(string text)
    {
        for (int i = 0; i < 300; i++)
        {
            lock (_output)
            {
                if (_output.ToString().Contains(text)) return _output.ToString();
            }
            await Task.Delay(100);
        }
        lock (_output) throw new TimeoutException($"'{text}' not printed in 30 s:\n{_output}");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
