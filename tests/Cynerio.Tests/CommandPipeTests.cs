/*
 * Tests CommandPipeServer's command channels: lines written to a named pipe, a command file in a
 * watched folder, and the static Parse that turns one line into a CommandModel. The ReceiveCommand
 * event pushes each command into a BlockingCollection, so the test thread waits for every command
 * instead of assuming it has already arrived. The pipe test also checks that a disposed server
 * frees its pipe name for a new one. The file test checks that a file written before anyone
 * subscribed is still delivered.
 */
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using Eonevpn.Core.Services;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace Cynerio.Tests
{
    public class CommandPipeTests
    {
        /// <summary>
        /// Fails with a message, rather than hanging, when no command arrives within 5 seconds.
        /// </summary>
        private static CommandModel Next(BlockingCollection<CommandModel> received)
        {
            Assert.True(received.TryTake(out var cmd, TimeSpan.FromSeconds(5)), "no command received");
            return cmd;
        }

        /// <summary>
        /// Every call opens its own client connection, writes one newline-terminated line and
        /// closes, so each command travels on a separate connection.
        /// </summary>
        private static void Send(string pipeName, string line)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(5000);
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                client.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void PipeLineRaisesCommand_UnknownWordIgnored_RestartsAfterDispose()
        {
            // A GUID in the name keeps the pipe from clashing with any other pipe of the same
            // name.
            var pipeName = "CynerioTest" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<CommandModel>();

            using (var server = new CommandPipeServer())
            {
                server.ReceiveCommand += (s, c) => received.Add(c);
                server.Start(pipeName, "펜타VPN", "CynerioVPN", "start", "stop");

                // 'connect' is neither the start word nor the stop word, so only the second line
                // yields a command. Its lowercase 'openvpn' still maps to VPNProtocol.OpenVPN.
                Send(pipeName, "connect SUB-1001 OpenVPN");
                Send(pipeName, "start SUB-1001 openvpn");

                var cmd = Next(received);
                Assert.Equal("start", cmd.Cmd);
                Assert.Equal("SUB-1001", cmd.SubId);
                Assert.Equal(VPNProtocol.OpenVPN, cmd.Protocol);
            }

            // 로그아웃 후 다시 로그인: 같은 이름으로 새 서버
            using (var server = new CommandPipeServer())
            {
                // Reusing pipeName checks that Dispose released the pipe, so a new server can
                // listen on the same name.
                server.ReceiveCommand += (s, c) => received.Add(c);
                server.Start(pipeName, "펜타VPN", "CynerioVPN", "start", "stop");

                Send(pipeName, "stop");
                Assert.Equal("stop", Next(received).Cmd);
            }
            // Nothing may be left over, which confirms that the ignored 'connect' line raised no
            // event.
            Assert.Empty(received);
        }

        [Fact]
        public void CommandFileLeftBeforeLogin_ReachesLateSubscriber_AndLaterWritesAreWatched()
        {
            // A fresh temporary folder means Command.txt is the only file the watch sees at the
            // start.
            var folder = Path.Combine(Path.GetTempPath(), "cynerio-cmd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "Command.txt");
            File.WriteAllText(file, "start SUB-1002 L2TP");
            var received = new BlockingCollection<CommandModel>();

            try
            {
                using (var server = new CommandPipeServer { CommandFolder = folder })
                {
                    // MainViewModel 순서: TxtCommandReceive 다음에 구독
                    server.TxtCommandReceive();
                    // The handler is attached after TxtCommandReceive, yet it must still get the
                    // file written beforehand, and the file must be gone once it has been read.
                    server.ReceiveCommand += (s, c) => received.Add(c);

                    var cmd = Next(received);
                    Assert.Equal("start", cmd.Cmd);
                    Assert.Equal("SUB-1002", cmd.SubId);
                    Assert.Equal(VPNProtocol.L2TP, cmd.Protocol);
                    Assert.False(File.Exists(file));

                    // A second write after the first file was consumed must be picked up by the
                    // watch, not only by the startup read.
                    File.WriteAllText(file, "stop");
                    Assert.Equal("stop", Next(received).Cmd);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Words may be surrounded and separated by any whitespace, and the protocol is matched
        /// ignoring case. An unknown protocol such as SSTP, a number, or no protocol at all gives
        /// EMPTY, and a missing SubId gives null.
        /// </summary>
        [Theory]
        [InlineData("start SUB-1001 ikev2", "start", "SUB-1001", VPNProtocol.IKEV2)]
        [InlineData("  start   SUB-1001   PPTP \r\n", "start", "SUB-1001", VPNProtocol.PPTP)]
        [InlineData("start SUB-1001 SSTP", "start", "SUB-1001", VPNProtocol.EMPTY)]
        [InlineData("start SUB-1001 1", "start", "SUB-1001", VPNProtocol.EMPTY)]
        [InlineData("start SUB-1001", "start", "SUB-1001", VPNProtocol.EMPTY)]
        [InlineData("start", "start", null, VPNProtocol.EMPTY)]
        [InlineData("stop", "stop", null, VPNProtocol.EMPTY)]
        public void ParseReadsWordsAndProtocolInAnyCase(string line, string cmd, string subId, VPNProtocol protocol)
        {
            var result = CommandPipeServer.Parse(line, "start", "stop");
            Assert.Equal(cmd, result.Cmd);
            Assert.Equal(subId, result.SubId);
            Assert.Equal(protocol, result.Protocol);
        }

        /// <summary>
        /// The command word is compared case-sensitively, so 'START' is rejected. An empty line and
        /// any word other than the start and stop words also give null.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("connect SUB-1001")]
        [InlineData("START SUB-1001")]
        public void ParseIgnoresOtherCommandWords(string line)
        {
            Assert.Null(CommandPipeServer.Parse(line, "start", "stop"));
        }
    }
}
