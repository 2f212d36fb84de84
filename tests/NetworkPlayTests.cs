// Network play through the stand-in device: the device hosts (menu Server), a second player joins its session,
// and the host's turn reaches that player as MainLayout's prefixed messages, each changed hex under its own coordinates.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Play;
using VelrinixDevice;
using Xunit;

[Collection("device")]
public class NetworkPlayTests
{
    [Fact]
    public void HostedTurnSendsEachChangedHexUnderItsOwnCoordinates()
    {
        // a fresh data directory for each run, so no saved state of an earlier run is read; it is
        // deleted in the finally block
        string data = Path.Combine(Path.GetTempPath(), "velrinix-net-" + Guid.NewGuid().ToString("N"));
        StringWriter output = new StringWriter();
        Device device = new Device(1280, 800, data, output);
        ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
        // the client's reader thread fills the queue while the test thread reads it, so it must be
        // a concurrent queue
        PlayClient bob = new PlayClient("VELRINIX", (buffer, idx) => inbox.Enqueue(Util.Message(buffer, idx)), 1024000);
        try
        {
            device.Start();
            foreach (string command in new[] { "back", "menu Server", "wait 300", "type 1 localhost", "button positive", "type 1 Ann", "button positive", "wait 500" })
                device.Execute(command);
            Assert.Contains("toast: You are the Host for this session", output.ToString());

            bob.Connect("localhost", 9253);
            bob.SetPlayerName("Bob");
            string sessions = null;
            // the session list arrives on the client's reader thread, so it is polled for up to 50
            // waits of 100 ms
            for (int tries = 0; tries < 50 && sessions == null; tries++) {
                device.Execute("wait 100");
                sessions = inbox.FirstOrDefault(m => m[0] == (char)PlayMessage.SESSIONS);
            }
            int idx = 1;
            // idx 1 starts past the message type, and the zero terminator the client's own buffers
            // carry is appended for EnumSessions
            Assert.True(bob.JoinSession(bob.EnumSessions(System.Text.Encoding.ASCII.GetBytes(sessions + "\0"), ref idx)[0].Id));

            // the host opens the first tutorial on Side A, orders its ships to Anti-Ship and advances the turn
            foreach (string command in new[] { "wait 300", "menu Load", "item 1", "button positive", "back", "tap 824 385", "wait 300",
                "long 824 385 887 385 949 385", "click 13", "button positive", "menu Advance", "wait 3000" })
                device.Execute(command);
            string[] hexes = inbox.Where(m => m.StartsWith((char)PlayMessage.DATA + "e")).ToArray();
            Assert.Contains(inbox, m => m.StartsWith((char)PlayMessage.DATA + "a"));
            // the trailing space keeps "4 9 2" from also matching a longer number such as "4 9 20"
            Assert.Contains(hexes, m => m.StartsWith((char)PlayMessage.DATA + "e4 9 2 "));
        }
        finally
        {
            lock (Console.Out) { bob.Close(); System.Threading.Thread.Sleep(200); }   // its reader ends while the console is busy
            device.Execute("quit");
            Directory.Delete(data, true);
        }
    }
}
