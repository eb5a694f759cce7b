/*
 * Starts the chat server. It reads the ip and port from app settings, creates PackPool's lists and
 * lock, then accepts clients through a callback chain in which each accepted client gets its own
 * ChatLinker and the next accept is started. Main waits on console keys until Escape, then stops
 * the listener, so the pending accept callback returns without starting another.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Configuration;
using Common;

namespace MeChatServer
{
    public class Program
    {
        //服务器IP
        private static string IP;
        //端口
        private static int PORT;

        //服务器监听类
        private static TcpListener tcpListener;

        public static void Main(string[] args)
        {  
            // Must run first, because PackPool's fields are null until it does.
            InitInfo();//初始化用户数据

            //初始化服务器
            var ipAddress = IPAddress.Parse(IP);//解析IP
            tcpListener = new TcpListener(ipAddress, PORT);
            tcpListener.Start();//开启
            System.Console.WriteLine("等待连接");

            //异步接收链接
            tcpListener.BeginAcceptTcpClient(AsyncTcpCallback, "async");

            //在界面按下ESC服务器退出
            while (Console.ReadKey().Key!=ConsoleKey.Escape)
            {
                System.Threading.Thread.Sleep(200);
            }
            tcpListener.Stop();
        }

        //初始化赋值
        private static void InitInfo()
        {
            IP = ConfigurationManager.AppSettings["ip"];
            // int.Parse throws if the setting is missing or not a number.
            PORT = int.Parse( ConfigurationManager.AppSettings["port"]);
            PackPool.ToSendList = new System.Collections.Generic.List<ChatMessage>();
            PackPool.HaveSendList = new System.Collections.Generic.List<ChatMessage>();
            PackPool.obj = new object();

        }

        //异步接收连接
        public static void AsyncTcpCallback(IAsyncResult ar)
        {
            TcpClient client;
            try
            {
                client = tcpListener.EndAcceptTcpClient(ar);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                return;//监听已停止，不再接收连接
            }
            System.Console.WriteLine("已经连接");
            // The linker is not stored anywhere. It keeps working through its own thread and
            // pending read.
            ChatLinker cl = new ChatLinker(client);
            cl.BeginRead();

            //打一条消息，表示等待连接
            System.Console.WriteLine("等待连接");
            // Starting the next accept only after handling this one keeps exactly one accept
            // pending at a time.
            tcpListener.BeginAcceptTcpClient(AsyncTcpCallback, "async");
        }
    }
}
