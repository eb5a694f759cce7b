namespace Common
{
    //聊天消息
    public class ChatMessage
    {
        //消息头
        public MessageHeader header { get; set; }
        //消息内容
        public string info { get; set; }
    }

    //消息头
    public class MessageHeader
    {
        //发送者
        public string source { get; set; }
        //接收者
        public string dest { get; set; }
    }
}
