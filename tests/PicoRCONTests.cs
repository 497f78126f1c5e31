/*
 * Runs the built PicoRCON console as a child process and checks what it prints, with a Source RCON
 * server emulated in this process over loopback TCP. The constructor binds a listener on a free
 * port and starts the Accept loop. Accept hands each connection to Serve, which decodes packets,
 * answers logins and echoes commands through Write, and records every executed command in Commands
 * so tests can check what actually reached the server. xUnit builds a new class instance per test,
 * so each test has its own listener, port and queue, and Dispose ends the loop by stopping the
 * listener. The nested Pico class drives the process: Send writes stdin lines, Expect polls the
 * collected stdout and Exit waits for the exit code.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // PicoRCON as a user runs it (the built program, typed lines on stdin, its stdout read back)
    // against a small Source RCON peer on 127.0.0.1 (password "secret"; it answers each command with "echo: " and the command)
    public class PicoRCONTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, so test instances never collide; the constructor
        /// reads the chosen port back.
        /// </summary>
        private readonly TcpListener Peer = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Serve tasks fill this on other threads, hence the concurrent queue; it holds command
        /// bodies only, never login passwords.
        /// </summary>
        private readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        private readonly string Server;

        public PicoRCONTests()
        {
            Peer.Start();
            Server = "127.0.0.1:" + ((IPEndPoint)Peer.LocalEndpoint).Port;
            // Not awaited: the loop runs for the instance's lifetime and ends when Dispose stops
            // the listener.
            _ = Accept();
        }

        public void Dispose() => Peer.Stop();

        [Fact]
        public void RightPasswordConnectsAndCommandsPrintTheirAnswers()
        {
            using (var Pico = new Pico())
            {
                Pico.Send("help");
                Pico.Expect("PicoRCON Help:");
                // No Expect after connect: the echo checked below can only come back if the login
                // succeeded.
                Pico.Send("connect " + Server + " secret");
                Pico.Send("status");
                Pico.Expect("echo: status");

                Pico.Send("/debug");
                Pico.Expect("Debugging is now enabled.");
                Pico.Send("dbg");
                Pico.Expect("echo: dbg");
                Assert.Contains("0000000: 1300 0000", Pico.Output);

                Pico.Send("/waitresponse");
                Pico.Expect("Waiting for responses is now enabled.");
                Pico.Send("waited");
                Pico.Expect("echo: waited");

                // A slash line is handled by the console itself, never forwarded, as the Commands
                // check at the end confirms.
                Pico.Send("/disconnect");
                Pico.Expect("Disconnnected.");
                // quick reconnects: each logs in while the last connection's read loop is still ending
                for (int i = 0; i < 20; i++)
                {
                    Pico.Send("connect " + Server + " secret");
                    Pico.Send("/disconnect");
                }
                Pico.Send("quit");
                Assert.Equal(0, Pico.Exit());
                // A login or connect failure anywhere in the rapid reconnect loop would print
                // "Failed", as the wrong-password test shows.
                Assert.DoesNotContain("Failed", Pico.Output);
                // With waiting enabled, the answer to the command must still be printed exactly
                // once.
                Assert.Single(Pico.Output.Split('\n'), l => l.Contains("echo: waited"));
                // help, connect and slash lines never reach the server; only the three plain
                // commands do, in the order typed.
                Assert.Equal(new[] { "status", "dbg", "waited" }, Commands);
            }
        }

        [Fact]
        public void WrongPasswordSaysSoAndStaysDisconnected()
        {
            using (var Pico = new Pico())
            {
                Pico.Send("connect " + Server + " wrong");
                // The refusal comes from Serve answering the auth packet with id -1.
                Pico.Expect("Login to " + Server + " Failed (bad password)");
                Pico.Send("status");
                Pico.Expect("You must connect before sending RCON commands.");
                Pico.Send("quit");
                Assert.Equal(0, Pico.Exit());
                // After a refused login nothing was forwarded, not even the status line.
                Assert.Empty(Commands);
            }
        }

        [Fact]
        public void InputErrorsAreReported()
        {
            using (var Pico = new Pico())
            {
                Pico.Send("protocol bogus");
                Pico.Expect("Unrecognised protocol 'bogus' - Valid options are source, telnet, battleye, webrcon, quake, amp and ampsecure.");
                Pico.Send("protocol");
                Pico.Expect("Insufficient arguments for protocol. See 'help'.");
                Pico.Send("connect x");
                Pico.Expect("Insufficient arguments for connect. See 'help'.");
                // Without a :port part the address is rejected as bad syntax, before any network
                // use.
                Pico.Send("connect 127.0.0.1 secret");
                Pico.Expect("Invalid syntax for connect. See 'help'.");
                Pico.Send("connect 127.0.0.1:abc secret");
                Pico.Expect("'abc' is not a valid port number.");
                // 65536 is one past the largest TCP port, so range is checked, not just digits.
                Pico.Send("connect 127.0.0.1:65536 secret");
                Pico.Expect("'65536' is not a valid port number.");
                Pico.Send("username");
                Pico.Expect("Insufficient arguments for username. See 'help'.");

                // after the refused protocol name the source client still prints what it receives
                Pico.Send("connect " + Server + " secret");
                // The refused switch must leave the existing connection working, which the next
                // exchange checks.
                Pico.Send("/protocol telnet");
                Pico.Expect("Cannot switch protocol while connected.");
                Pico.Send("after");
                Pico.Expect("echo: after");
                Pico.Send("/quit");
                Assert.Equal(0, Pico.Exit());
            }
        }

        [Fact]
        public void CommandLineFlags()
        {
            using (var Pico = new Pico("version"))
            {
                Assert.Equal(0, Pico.Exit());
                Assert.StartsWith("PicoRCON v", Pico.Output);
                // The version flag prints only the version line, without falling into the
                // interactive help.
                Assert.DoesNotContain("help", Pico.Output);
            }

            // send needs a protocol, an address, a password and a command; with only two values
            // the process exits with code 1.
            using (var Pico = new Pico("send", "source", Server))
            {
                Assert.Equal(1, Pico.Exit());
                Assert.Contains("Insufficient arguments for 'send'", Pico.Output);
            }

            using (var Pico = new Pico("send", "source", Server, "secret", "say", "hi"))
            {
                Assert.Equal(0, Pico.Exit());
                // The words after the password arrive as one command joined by a space; Serve
                // records it on its own task, so this polls for up to 10 s.
                Assert.True(SpinWait.SpinUntil(() => Commands.Contains("say hi"), 10000));
            }

            // a command that can't be sent is a failure to the caller
            using (var Pico = new Pico("send", "bogus", Server, "secret", "say", "hi"))
            {
                Assert.Equal(1, Pico.Exit());
                Assert.Contains("Unrecognised protocol 'bogus'", Pico.Output);
            }
            // A refused login in send mode also gives exit code 1.
            using (var Pico = new Pico("send", "source", Server, "wrong", "say", "no"))
            {
                Assert.Equal(1, Pico.Exit());
                Assert.Contains("Failed (bad password)", Pico.Output);
            }
        }

        [Fact]
        public void EndOfInputEndsTheConsole()
        {
            using (var Pico = new Pico())
            {
                Pico.Send("help");
                Pico.Expect("PicoRCON Help:");
                // Closing stdin gives the console end of input, which must end it with code 0
                // instead of leaving it waiting.
                Pico.Close();
                Assert.Equal(0, Pico.Exit());
            }
        }

        [Fact]
        public void WaitResponseWithAnotherProtocolStillSends()
        {
            // a telnet console on 127.0.0.1: asks for the password, then notes each line
            var Telnet = new TcpListener(IPAddress.Loopback, 0);
            Telnet.Start();
            var Lines = new ConcurrentQueue<string>();
            // Serves one client: sends the prompt, reads the password line without checking it,
            // confirms, then queues every later line until the connection closes.
            _ = Task.Run(async () =>
            {
                using var Client = await Telnet.AcceptTcpClientAsync();
                var Reader = new StreamReader(Client.GetStream());
                var Writer = new StreamWriter(Client.GetStream()) { AutoFlush = true };
                await Writer.WriteAsync("Please enter password:\r\n");
                await Reader.ReadLineAsync();
                await Writer.WriteAsync("Logon successful.\r\n");
                string Line;
                while ((Line = await Reader.ReadLineAsync()) != null) Lines.Enqueue(Line);
            });
            using (var Pico = new Pico())
            {
                Pico.Send("protocol telnet");
                Pico.Send("waitresponse");
                // The password "pw" is never checked by this telnet server.
                Pico.Send("connect 127.0.0.1:" + ((IPEndPoint)Telnet.LocalEndpoint).Port + " pw");
                Pico.Expect("Logon successful.");
                Pico.Send("lp");
                // Passing Output as the message shows the console's text if the line never
                // arrives.
                Assert.True(SpinWait.SpinUntil(() => Lines.Contains("lp"), 10000), Pico.Output);
                Pico.Send("/quit");
                Assert.Equal(0, Pico.Exit());
            }
            // Stops accepting; the client task ends once the Pico process has closed its
            // connection.
            Telnet.Stop();
        }

        /// <summary>
        /// Each client gets its own unawaited Serve task, so several connections, such as the rapid
        /// reconnects, can be open at once. Peer.Stop makes AcceptTcpClientAsync throw, and the
        /// catch ends the loop quietly.
        /// </summary>
        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    _ = Serve(await Peer.AcceptTcpClientAsync());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles one connection until it closes. A packet is a 4-byte size, then id and type,
        /// then the body with two trailing NUL bytes; the size counts everything after itself. For
        /// "status" the size is 16, the body array 16 - 8 = 8 bytes and the text its first 6.
        /// Packets of types other than 3 and 2 are read and ignored. When the client closes,
        /// ReadExactlyAsync throws and the catch ends the service.
        /// </summary>
        private async Task Serve(TcpClient Client)
        {
            using (Client)
            {
                var Stream = Client.GetStream();
                try
                {
                    while (true)
                    {
                        var Head = new byte[12];
                        await Stream.ReadExactlyAsync(Head);
                        // Subtracting id and type from the size leaves the body plus its two NULs.
                        var Body = new byte[BitConverter.ToInt32(Head, 0) - 8];
                        await Stream.ReadExactlyAsync(Body);
                        int Id = BitConverter.ToInt32(Head, 4), Type = BitConverter.ToInt32(Head, 8);
                        // Drops the two NUL terminators.
                        var Text = Encoding.UTF8.GetString(Body, 0, Body.Length - 2);

                        if (Type == 3) // SERVERDATA_AUTH: an empty response, then the answer (id -1: refused)
                        {
                            // The empty type-0 packet goes first, so the client must skip it
                            // before it reads the auth answer.
                            Write(Stream, Id, 0, "");
                            // Type 2 here is the auth answer; the id is echoed for the right
                            // password and is -1 for a wrong one.
                            Write(Stream, Text == "secret" ? Id : -1, 2, "");
                        }
                        else if (Type == 2) // SERVERDATA_EXECCOMMAND
                        {
                            Commands.Enqueue(Text);
                            // The answer carries the request id, so the client can match it to its
                            // command.
                            Write(Stream, Id, 0, "echo: " + Text);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The size field is body + 10 (id 4, type 4, two NULs) and the array is 4 bytes longer for
        /// the size field itself: "echo: status" (12 bytes) gives size 22 and 26 bytes. The two
        /// NULs are the last bytes, left zero by the allocation. BitConverter writes in host byte
        /// order.
        /// </summary>
        private static void Write(Stream Stream, int Id, int Type, string Text)
        {
            var Body = Encoding.UTF8.GetBytes(Text);
            var Packet = new byte[Body.Length + 14];
            BitConverter.GetBytes(Body.Length + 10).CopyTo(Packet, 0);
            BitConverter.GetBytes(Id).CopyTo(Packet, 4);
            BitConverter.GetBytes(Type).CopyTo(Packet, 8);
            Body.CopyTo(Packet, 12);
            Stream.Write(Packet);
        }

        // The built program run with dotnet, its stdin and stdout redirected
        private sealed class Pico : IDisposable
        {
            private readonly Process Process;
            /// <summary>
            /// OutputDataReceived runs on a pool thread while tests read Output, so every access
            /// locks this builder.
            /// </summary>
            private readonly StringBuilder Text = new StringBuilder();

            public Pico(params string[] Args)
            {
                // DOTNET_HOST_PATH names the dotnet executable when the test host sets it;
                // otherwise "dotnet" is looked up on PATH. Stderr is not captured.
                var Info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                // PicoRCON.dll must be built next to the test assembly.
                Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PicoRCON.dll"));
                Args.ToList().ForEach(Info.ArgumentList.Add);
                Process = Process.Start(Info);
                // The handler is attached before BeginOutputReadLine so no line is lost; at end of
                // stream e.Data is null and only a newline is added.
                Process.OutputDataReceived += (s, e) => { lock (Text) Text.AppendLine(e.Data); };
                Process.BeginOutputReadLine();
            }

            public string Output { get { lock (Text) return Text.ToString(); } }

            /// <summary>
            /// Process's stdin writer flushes each write, so every line reaches the program at
            /// once.
            /// </summary>
            public void Send(string Line) => Process.StandardInput.WriteLine(Line);

            public void Close() => Process.StandardInput.Close();

            /// <summary>
            /// Polls for up to 15 s and matches anywhere in the output so far, including output of
            /// earlier steps; a failure shows the full output.
            /// </summary>
            public void Expect(string Line) => Assert.True(SpinWait.SpinUntil(() => Output.Contains(Line), 15000), "no '" + Line + "' in:\n" + Output);

            public int Exit()
            {
                // The timed wait fails the test if the program hangs; the untimed wait after it
                // also waits for redirected output to be fully read, so Output is complete once
                // the exit code is returned.
                Assert.True(Process.WaitForExit(15000), "still running:\n" + Output);
                Process.WaitForExit();
                return Process.ExitCode;
            }

            public void Dispose()
            {
                if (!Process.HasExited)
                {
                    // Kill(true) ends the whole process tree, so a failed test does not leave the
                    // console running.
                    Process.Kill(true);
                }
                Process.Dispose();
            }
        }
    }
}
