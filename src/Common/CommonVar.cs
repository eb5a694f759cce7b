/*
 * Shared constants; the test sends QUIT as a chat message's info text.
 */
namespace Common
{
    public class CommonVar
    {
        //客户端退出时发送的消息内容
        public const string QUIT = "QUIT";
    }
}
