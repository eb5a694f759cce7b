/*
 * Runs the built chat server as a child process and drives it over TCP as several clients,
 * checking relayed messages, log lines, console output and shutdown. Each test class instance
 * starts its own server and waits for its ready text; Dispose kills it if it is still running.
 * Send blocks until the server echoes the pack to its console, so the steps of a test happen in a
 * known order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Common;
using Xunit;

namespace MeChatServer.Tests
{
    //在终端里启动服务器（Console.ReadKey需要终端），每个测试一个服务器
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Maps the test build folder to the same relative folder under src, e.g.
        /// root/tests/MeChatServer.Tests/bin/Debug becomes root/src/bin/Debug.
        /// </summary>
        private static readonly string dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "MeChatServer.Tests"), "src");
        private readonly Process server;
        private readonly StringBuilder output = new StringBuilder();

        public ServerTests()
        {
            // The script tool runs the command in a pseudo-terminal with output flushed and the
            // child's exit code returned, and discards the typescript to /dev/null.
            server = Process.Start(new ProcessStartInfo("script", new[] { "-qfec", "dotnet MeChatServer.dll", "/dev/null" })
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            });
            // The handler runs on another thread, so writes and reads of output share a lock.
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            WaitFor(Output, "等待连接");
        }

        [Fact]
        public void RelaysMessagesBetweenClients()
        {
            using var a = Connect();
            using var b = Connect();
            // chat.log keeps lines from earlier tests, so a unique tag stops old entries from
            // satisfying the checks.
            string tag = Guid.NewGuid().ToString("N");
            string toB = Send(a, "A", "B", "hi" + tag);
            string toA = Send(b, "B", "A", "yo" + tag);
            Assert.Equal("hi" + tag, Receive(b).info);
            Assert.Equal("yo" + tag, Receive(a).info);
            foreach (string line in new[] { "[接收]:" + toB, "[接收]:" + toA, "[发送]:" + toB, "[发送]:" + toA })
                WaitFor(() => File.ReadAllText(Path.Combine(dir, "chat.log")), line);
            WaitFor(Output, "发送数据成功");
        }

        [Fact]
        public void ReadsPacksJoinedInOneReadOrSplitAcrossReads()
        {
            using var a = Connect();
            using var b = Connect();
            //不是包的一行和三个包（第一个发给没有连接的Z）一次写入，最后一个包从“😀”的中间分成两次写入
            byte[] bytes = Encoding.UTF8.GetBytes("hello\n{\"header\":{\"source\":\"A\",\"dest\":\"Z\"},\"info\":\"z\"}\n{\"header\":{\"source\":\"A\",\"dest\":\"A\"},\"info\":\"一\"}\n{\"header\":{\"source\":\"A\",\"dest\":\"B\"},\"info\":\"二😀\"}\n");
            // Holds back the last 4 bytes: the final byte of the emoji's 4-byte UTF-8 form plus
            // the closing quote, brace and newline.
            a.GetStream().Write(bytes, 0, bytes.Length - 4);
            // Waiting here makes the held-back bytes arrive in a later read, so a split character
            // must be carried over rather than decoded alone.
            WaitFor(Output, "[接收]:hello");
            a.GetStream().Write(bytes, bytes.Length - 4, 4);
            // The pack to Z reaches no one; the pack A addressed to itself comes back.
            Assert.Equal("一", Receive(a).info);
            Send(b, "B", "B", "me");
            Assert.Equal("二😀", Receive(b).info);
        }

        [Fact]
        public void QuitClosesTheLinkAndEscStopsTheServer()
        {
            using var a = Connect();
            using var b = Connect();
            using var c = Connect();
            using var d = Connect();
            Send(a, "A", "B", CommonVar.QUIT);
            WaitFor(Output, "[A]已退出");
            // A zero-byte read means the server closed A's link after the quit message.
            Assert.Equal(0, a.GetStream().Read(new byte[16]));
            //重置连接不让服务器退出，关闭连接的客户端也断开
            c.Client.Close(0);
            d.Client.Shutdown(SocketShutdown.Send);
            // Only the send side is shut down, so a zero-byte receive shows the server closed its
            // end in reply.
            Assert.Equal(0, d.Client.Receive(new byte[16]));
            // Writes the Escape character to the server's terminal input.
            server.StandardInput.Write("\u001b");
            server.StandardInput.Flush();
            Assert.True(server.WaitForExit(10000), Output());
            // The untimed wait also lets the asynchronous output reading finish before Output is
            // checked.
            server.WaitForExit();
            Assert.Equal(0, server.ExitCode);
            Assert.DoesNotContain("Unhandled exception", Output());
        }

        private string Output()
        {
            lock (output) return output.ToString();
        }

        private static void WaitFor(Func<string> read, string text)
        {
            // Polls up to 100 times at 200 ms, about 20 seconds, then asserts on a fresh read so a
            // failure shows the text.
            for (int i = 0; i < 100 && !read().Contains(text); i++)
                Thread.Sleep(200);
            Assert.Contains(text, read());
        }

        /// <summary>
        /// Declared after dir, so static initialization has already set dir; a repeated key would
        /// make ToDictionary throw.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> settings = XDocument.Load(Path.Combine(dir, "MeChatServer.dll.config")).Descendants("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));

        private static TcpClient Connect()
        {
            // The receive timeout makes a read fail after 10 seconds instead of hanging.
            return new TcpClient(settings["ip"], int.Parse(settings["port"])) { ReceiveTimeout = 10000 };
        }

        //发一个包，等服务器读到它，返回包的JSON
        private string Send(TcpClient client, string source, string dest, string info)
        {
            string pack = PackHelper.GeneratePack(new ChatMessage { header = new MessageHeader { source = source, dest = dest }, info = info });
            client.GetStream().Write(Encoding.UTF8.GetBytes(pack));
            // Drops the trailing newline so the pack matches a single console line.
            pack = pack.TrimEnd();
            WaitFor(Output, "[接收]:" + pack);
            return pack;
        }

        private static ChatMessage Receive(TcpClient client)
        {
            var buffer = new byte[4096];
            string next = null;
            // One read only; only the first whole pack in it is returned and any rest is dropped.
            return PackHelper.ParsePack<ChatMessage>(Encoding.UTF8.GetString(buffer, 0, client.GetStream().Read(buffer)), ref next);
        }

        public void Dispose()
        {
            if (!server.HasExited)
                server.Kill(true);
        }
    }
}
