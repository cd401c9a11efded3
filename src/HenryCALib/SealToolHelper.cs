/*
 * Loads a seal tool assembly from a path relative to the program directory. It calls the tool's
 * ReadSealsData method through reflection and parses the JSON result into a seal list. Each method
 * takes an optional path that overrides the one given to the constructor.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace HenryCALib
{
    /// <summary>
    /// 印章工具（JSZY_SealTool.dll）调用
    /// </summary>
    public class SealToolHelper
    {
        private readonly string dllPath;

        public SealToolHelper(string dllPath)
        {
            this.dllPath = dllPath;
        }

        /// <summary>
        /// 印章工具是否在程序目录下
        /// </summary>
        public bool GGZY_IsExist(string dllPath)
        {
            // A null argument falls back to the constructor path. The path is joined to the base
            // directory by plain concatenation, so it must be relative.
            return File.Exists(AppDomain.CurrentDomain.BaseDirectory + (dllPath ?? this.dllPath));
        }

        /// <summary>
        /// 加载印章工具，读取UKey内的印章
        /// </summary>
        public SealListModel GGZY_ReadSealsData(string dllPath)
        {
            Assembly tool = Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + (dllPath ?? this.dllPath));
            // Calling Invoke with a null target and no arguments only works if ReadSealsData is
            // static and takes no parameters. Its return value is cast to string.
            string json = (string)tool.GetType("JSZY_SealTool.SealTool").GetMethod("ReadSealsData").Invoke(null, null);
            return JsonConvert.DeserializeObject<SealListModel>(json);
        }
    }
}
