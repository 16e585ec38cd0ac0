/*
 * Tests DiscordRpc over the named pipe discord-ipc-0 in three setups: with nothing listening, with
 * a hand-made server that answers the handshake with ERROR, and against DiscordStandIn.Discord,
 * whose Aktivitaet field shows what was accepted. The pipe name is fixed and a server allows only
 * one instance, so these tests depend on running one after another.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    /// <summary>DiscordRpc gegen den Discord-Stand-in.</summary>
    public class DiscordTests
    {
        [Fact]
        public void OhneDiscordKeineVerbindung()
        {
            var rpc = new DiscordRpc("1");
            rpc.Verbinden();

            Assert.False(rpc.Verbunden);
            Assert.False(rpc.Setzen("Claude Max", "13%", 1, "Claude"));
        }

        [Fact]
        public void AntwortOhneReadyVerbindetNicht()
        {
            using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            {
                // Reads the 8-byte header and then the handshake body it announces, and sends back
                // one frame with opcode 1 whose evt is ERROR instead of READY.
                var server = new Thread(delegate()
                {
                    pipe.WaitForConnection();
                    var kopf = new byte[8];
                    pipe.Read(kopf, 0, 8);
                    pipe.Read(new byte[BitConverter.ToInt32(kopf, 4)], 0, BitConverter.ToInt32(kopf, 4));
                    byte[] text = Encoding.UTF8.GetBytes("{\"cmd\":\"DISPATCH\",\"evt\":\"ERROR\",\"data\":{\"code\":4000}}");
                    pipe.Write(BitConverter.GetBytes(1), 0, 4);
                    pipe.Write(BitConverter.GetBytes(text.Length), 0, 4);
                    pipe.Write(text, 0, text.Length);
                    pipe.Flush();
                });
                server.Start();
                var rpc = new DiscordRpc("1");
                rpc.Verbinden();
                // Join makes sure the reply has been written before the assert runs and before the
                // using block disposes the pipe.
                server.Join();

                Assert.False(rpc.Verbunden);
            }
        }

        [Fact]
        public void SetzenUndFehlerUndDiscordWeg()
        {
            var ausgabe = new StringWriter();
            var rpc = new DiscordRpc("1");
            using (var discord = new DiscordStandIn.Discord(ausgabe))
            {
                rpc.Verbinden();
                Assert.True(rpc.Verbunden);

                Assert.True(rpc.Setzen("Claude Max • schreibt Code", "5H: 13%", 1700000000000, "Claude Max", null, "klein", "Schreibt Code"));
                Assert.Equal("5H: 13%", discord.Aktivitaet["state"]);
                Assert.Equal(0, discord.Aktivitaet["type"]);

                // Discord lehnt eine Zeile unter zwei Zeichen ab; die gezeigte Aktivität bleibt.
                Assert.False(rpc.Setzen("x", null, 1, "Claude"));
                Assert.True(rpc.Verbunden);
                Assert.Equal("5H: 13%", discord.Aktivitaet["state"]);

                // Mit Balken: Typ 3 (schaut zu), fünf Stunden bis zum Ende.
                Assert.True(rpc.Setzen("Claude", null, 1, "Claude", null, null, null, 1700018000000));
                Assert.Equal(3, discord.Aktivitaet["type"]);
                Assert.Contains("von", ausgabe.ToString());

                Assert.True(rpc.Setzen(null, null, 0, null));
                Assert.Null(discord.Aktivitaet);
                Assert.Contains("leer", ausgabe.ToString());
            }

            Assert.False(rpc.Setzen("Claude Max", null, 1, "Claude"));
            Assert.False(rpc.Verbunden);
        }
    }
}
