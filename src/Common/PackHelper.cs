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

        //解包：返回第一个完整的包，后面的数据放到nextPack
        public static T ParsePack<T>(string data, ref string nextPack)
        {
            nextPack = data;
            int index = data.IndexOf(END);
            if (index < 0)
                return default(T);//没有完整的包
            try
            {
                T obj = JsonSerializer.Deserialize<T>(data.Substring(0, index));
                nextPack = data.Substring(index + END.Length);
                return obj;
            }
            catch (JsonException)
            {
                return default(T);//不是可读的包
            }
        }
    }
}
