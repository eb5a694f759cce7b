/*
 * Traces ParsePack through a whole pack followed by a fragment, a fragment alone, and an
 * unreadable line before a good pack.
 */
using Common;
using Xunit;

namespace MeChatServer.Tests
{
    public class PackHelperTests
    {
        [Fact]
        public void ParsePackTakesOnlyWholeReadablePacks()
        {
            string next = null;
            var msg = PackHelper.ParsePack<ChatMessage>("{\"header\":{\"source\":\"A\",\"dest\":\"B\"},\"info\":\"hi\"}\n{\"hea", ref next);
            Assert.Equal(("A", "B", "hi"), (msg.header.source, msg.header.dest, msg.info));
            Assert.Equal("{\"hea", next);

            // No newline, so nothing is parsed and the entire input is kept.
            Assert.Null(PackHelper.ParsePack<ChatMessage>("{\"info\":\"hi\"", ref next));
            Assert.Equal("{\"info\":\"hi\"", next);

            // "hello" fails to deserialize and is skipped; the next pack gives "hi" and "{"
            // remains.
            Assert.Equal("hi", PackHelper.ParsePack<ChatMessage>("hello\n{\"info\":\"hi\"}\n{", ref next).info);
            Assert.Equal("{", next);
        }
    }
}
