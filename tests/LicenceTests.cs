/*
 * Walks activation failures in order: blank key, no server configured, a server address with
 * nothing listening, and a local script that answers 403. Every failure must leave the licence
 * inactive.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VelriFen.Setup.Tests;

public class LicenceTests
{
    [Fact]
    public void ABlankKeyNoServerNoAnswerAndTheStandInsRefusalEachFailAndSaveNothing()
    {
        using var pc = new TempPc();
        var service = pc.Service();
        Assert.Equal("Enter your licence key.", service.Activate(" ").Message);
        Assert.StartsWith("No licence server is set", service.Activate("KEY").Message);
        // Binding to port 0 lets the system pick a free port. Stopping the listener frees it, so
        // nothing answers until the script starts.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Naming the server in the settings file moves the failure from "no server" to "did not
        // answer".
        pc.Write(pc.P("Roaming", "VelriFenConfig", "settings.ini"), "[License]\nServer=http://127.0.0.1:" + port + "/activate\n");
        Assert.StartsWith("The licence server did not answer", service.Activate("KEY").Message);
        // The script is found four folders above the test binaries.
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "licence-server.py");
        using var server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false })!;
        try
        {
            // Waits until the stand-in listens.
            for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(50);
            // The wait loop gives up after 100 tries of 50 ms, about five seconds, and this assert
            // fails if the script never came up.
            Assert.Equal("The licence server refused this key (403).", service.Activate("ABCD-1234").Message);
            Assert.False(service.License().Activated);
            Assert.False(File.Exists(pc.P("Roaming", "VelriFenConfig", "license.ini")));
        }
        finally
        {
            // Killed in finally so the script never outlives a failed assert.
            server.Kill();
        }
    }

    static bool Listening(int port)
    {
        // A refused connection raises SocketException, which means nothing is listening yet.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
