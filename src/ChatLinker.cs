/*
 * Serves one accepted TCP client. A chain of asynchronous reads decodes incoming bytes as UTF-8,
 * logs them, splits them into ChatMessage packets and queues them in the shared PackPool.
 * Meanwhile a background thread checks that pool every 200 ms for messages whose dest equals this
 * client's source and writes them back. The reader sets source from each received header and
 * clears isRunning on end of stream, reset or a QUIT message, after which the writer loop ends and
 * closes the client. BeginRead must be called after construction to start receiving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Common;

namespace MeChatServer
{
    public class ChatLinker:IDisposable
    {
        //客户端
        private TcpClient client;
        //网络流
        private NetworkStream stream;
        //缓冲区
        private byte[] buffer;
        //发送消息的线程
        private Thread thread;

        private bool isRunning = false;

        /// <summary>
        /// Empty until the first packet arrives, so the writer thread sends nothing before the
        /// client has identified itself.
        /// </summary>
        private string source= string.Empty;
        //上次读到的不完整的包
        private string nextPack = string.Empty;
        //解码器，保留两次读取之间被分开的字符
        private Decoder decoder = Encoding.UTF8.GetDecoder();

        public ChatLinker(TcpClient client)
        {
            this.client = client;
            stream = this.client.GetStream();
            // The one buffer is reused by every read; the next BeginRead is issued only after the
            // previous data has been decoded.
            buffer = new byte[this.client.ReceiveBufferSize];
            isRunning = true;
            thread = new Thread(WriteMessage);
            thread.IsBackground = true;//按ESC时不阻止程序退出
            // Started before BeginRead; it just sleeps in its loop until source is set.
            thread.Start();
        }

        //开启异步读取数据
        public void BeginRead()
        {
            stream.BeginRead(buffer, 0, buffer.Length, ReadMessage, null);
        }

        //读取消息
        private void ReadMessage(IAsyncResult ar)
        {
            if (stream.CanRead)
            {
                int length = 0;
                try
                {
                    // EndRead returns 0 when the peer closes the connection.
                    length = stream.EndRead(ar);//读取收到数据长度
                }
                catch (IOException)
                {
                    //连接被重置
                }
                //客户端可能关闭或重置了连接，所以不会收到数据，停止发送线程
                if (length < 1)
                {
                    // Returning without a new BeginRead ends the read chain, and the writer thread
                    // disposes the connection on its next pass.
                    isRunning = false;
                    return;
                }
                // Leftover text from the previous read goes in front, so a packet split across two
                // reads is parsed as a whole.
                string data = nextPack;
                char[] chars = new char[decoder.GetCharCount(buffer, 0, length)];
                // GetChars returns the number of characters actually produced, which can be fewer
                // than the array length.
                data += new string(chars, 0, decoder.GetChars(buffer, 0, length, chars, 0));//拿到完整消息
                string strLog = string.Format("{0}{1}:{2}",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),"[接收]",data);
                LogHelper.WriteLog(strLog);
                Console.WriteLine(strLog);
                var msg = PackHelper.ParsePack<ChatMessage>(data, ref nextPack);//解包数据
                // Each parsed packet except QUIT is queued. Parsing continues on nextPack until it
                // returns null or a QUIT packet.
                while (msg != null && msg.info != CommonVar.QUIT)//一次可能读到多个包
                {
                    source = msg.header.source;
                    PackPool.Received(msg);//将数据包放到发送队列
                    msg = PackHelper.ParsePack<ChatMessage>(nextPack, ref nextPack);
                }
                // After QUIT no further read is started, so the connection winds down through the
                // writer thread.
                if (msg != null && msg.info==CommonVar.QUIT)
                {
                    isRunning = false;
                    Console.WriteLine("[{0}]已退出",msg.header.source);
                }
                else
                {
                    //继续读取数据
                    stream.BeginRead(buffer, 0, buffer.Length, ReadMessage, null);
                }
            }

        }

        //发送消息
        private void WriteMessage(IAsyncResult ar)
        {
            try
            {
                // Completes a write queued by the polling loop. Errors from a closed peer are
                // swallowed so the thread-pool callback does not throw.
                stream.EndWrite(ar);
                Console.WriteLine("发送数据成功");
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                //对方已断开，发送失败
            }
        }

        /// <summary>
        /// 获取发送消息
        /// </summary>
        /// <param name="dest">目的地</param>
        /// <returns>返回消息集合</returns>
        private List<ChatMessage> GetWriteMessage(string dest)
        {
            // Uses the same lock as PackPool, so other connections cannot change the list during
            // the query. ToList copies the matches before the lock is released.
            lock (PackPool.obj)
            {
                IEnumerable<ChatMessage> chatMessages = PackPool.ToSendList.Where(c=>c.header.dest==dest);//从包的集合中获取目的地是source的消息
                return chatMessages.ToList();
            }
        }


        //异步发送私信
        private void WriteMessage()
        {
            while (isRunning)
            {
                if (!string.IsNullOrEmpty(source))
                {
                    var msgs = GetWriteMessage(source);//获取source的私信
                    if (msgs != null && msgs.Count > 0)//有消息
                    {
                        foreach (var msg in msgs)
                        {
                            //封包
                            string data = PackHelper.GeneratePack<ChatMessage>(msg);
                            byte[] buffer = Encoding.UTF8.GetBytes(data);
                            //异步写入
                            string strLog = string.Format("{0}{1}:{2}",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),"[发送]",data);
                            Console.WriteLine(strLog);
                            // BeginWrite does not wait, so the message is moved to the sent list
                            // as soon as the write is queued, not when it completes.
                            stream.BeginWrite(buffer, 0, buffer.Length, WriteMessage, null);
                            //把发送出去的消息想HaveSendList
                            PackPool.Sended(msg);
                            LogHelper.WriteLog(strLog);
                        }
                    }
                }
                
                // Sets the polling interval, so a queued message waits up to about 200 ms before
                // it is sent.
                Thread.Sleep(200);
            }
            Dispose();//退出后关闭连接
        }

        public void Dispose()
        {
            if (client != null)//连接被重置后Connected为false，也要关闭
                client.Close();
        }
    }
}
