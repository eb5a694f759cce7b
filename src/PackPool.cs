/*
 * Holds messages shared by all connections. Readers add to ToSendList, and writers move delivered
 * ones to HaveSendList. Both steps take the lock on obj, and the fields must be created by
 * Program.InitInfo before any connection uses them.
 */
using System.Collections.Generic;
using Common;

namespace MeChatServer
{
    public class PackPool
    {
        //私信集合
        public static List<ChatMessage> ToSendList;//要发的消息
        public static List<ChatMessage> HaveSendList;//已经发消息
        public static object obj;

        //收到消息
        public static void Received(ChatMessage msg)
        {
            lock(obj)
            {
                ToSendList.Add(msg);
            }
        }
        //发送消息
        public static void Sended(ChatMessage msg)
        {
            lock (obj)
            {
                // Remove and Add run under one lock, so a message is never seen in both lists or
                // in neither.
                ToSendList.Remove(msg);
                HaveSendList.Add(msg);
            }
        }
    }
}
