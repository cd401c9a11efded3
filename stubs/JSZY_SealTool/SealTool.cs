// 替身：厂商印章工具。读取程序目录下 ukey/seals/ 的印章图片，文件名为 "编号_名称.png"。
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JSZY_SealTool
{
    public static class SealTool
    {
        /// <summary>
        /// 读取UKey内的印章，返回印章列表JSON
        /// </summary>
        public static string ReadSealsData()
        {
            var seals = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "ukey/seals", "*.png").OrderBy(f => f).Select(f => new
            {
                sealid = Path.GetFileNameWithoutExtension(f).Split('_')[0],
                sealname = Path.GetFileNameWithoutExtension(f).Split('_').Last(),
                sealpic = Convert.ToBase64String(File.ReadAllBytes(f))
            });
            return JsonSerializer.Serialize(new { seallist = seals });
        }
    }
}
