/*
 * Starts the agent with no arguments, answers its prompts on standard input, and checks its
 * output: a missing folder is refused, two videos are found despite an unreadable directory, and
 * the tunnel address holds the given server with the default token and name.
 */
namespace Dalralia.Agent.Tests;

public class StartTests
{
    [Fact]
    public async Task AsksForWhatIsLeftOut_ScansTheFolder_AndConnectsToTheGivenServer()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string locked = Path.Combine(folder, "locked");
        try
        {
            Directory.CreateDirectory(locked, UnixFileMode.None);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.mp4"), "a");
            File.WriteAllText(Path.Combine(folder, "sub", "b.MKV"), "b");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "c");
            // No server listens on this port; the test only waits for the connect message, so
            // nothing has to answer.
            int port = ChildProcess.FreePort();

            using var agent = new ChildProcess("Agent.dll");
            agent.Input.WriteLine($"http://127.0.0.1:{port}");
            agent.Input.WriteLine();
            agent.Input.WriteLine(Path.Combine(folder, "missing"));
            agent.Input.WriteLine(folder);
            agent.Input.Flush();
            string output = await agent.WaitForAsync("Connecting to Dalralia Server at:");

            Assert.Contains("Directory does not exist. Please enter a valid path.", output);
            Assert.Contains("Found 2 video file(s).", output);
            string name = Uri.EscapeDataString(Environment.MachineName + " Vault");
            Assert.Contains($"ws://127.0.0.1:{port}/ws/agent?token=default-vault&name={name}", output);
        }
        finally
        {
            // Gives the owner back its rights on the locked directory, so the recursive delete can
            // enter it.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.Delete(folder, true);
        }
    }
}
