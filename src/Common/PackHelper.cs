/*
 * Turns objects into newline-terminated JSON packs and reads them back from a text stream.
 * ParsePack only scans the text it is given, so the caller must put the returned leftover in front
 * of the next data it reads.
 */
using System.Text.Json;

namespace Common
{
    //封包和解包，一个包是对象的JSON加上"\n"
    public class PackHelper
    {
        //包的结束符
        private const string END = "\n";

        //封包
        public static string GeneratePack<T>(T obj)
        {
            return JsonSerializer.Serialize(obj) + END;
        }

        //解包：返回第一个完整可读的包，不可读的包跳过，后面的数据放到nextPack
        public static T ParsePack<T>(string data, ref string nextPack)
        {
            // Set first so that, with no newline at all, the whole input comes back as leftover.
            nextPack = data;
            int index;
            while ((index = nextPack.IndexOf(END)) >= 0)
            {
                string pack = nextPack.Substring(0, index);
                nextPack = nextPack.Substring(index + END.Length);
                try
                {
                    return JsonSerializer.Deserialize<T>(pack);
                }
                catch (JsonException)
                {
                    //不是可读的包
                }
            }
            // Null for class types such as ChatMessage, with nextPack holding the unfinished tail.
            return default(T);//没有完整的包
        }
    }
}
