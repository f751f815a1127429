/*
 * Merges a list of text files named in an XML settings file into one output file, optionally
 * minifying the result as JavaScript and re-merging whenever the source folder changes. Main
 * locates the settings file, getFilePath loads it into the static fields, and mergeFile then reads
 * each file through CheckEncoding, wraps it in the item template and writes the joined text. With
 * compression on, minifier loads an embedded assembly once and calls its minifier by reflection.
 * getFilePath must run before any merge, since every merge reads the fields it fills.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace MergeFile
{
    class Program
    {
        /// <summary>
        /// Named after the running assembly, so "MergeFile.exe" looks for "MergeFile.exe.xml".
        /// </summary>
        static string configFile = AppDomain.CurrentDomain.FriendlyName + ".xml";
        static string outputPath = "";
        static string basePath = "";
        static string itemTemplate = "";
        static bool enableCompression = false;
        static Encoding textEncoding = Encoding.UTF8;
        /// <summary>
        /// Full paths of the files to merge, in settings order; getFilePath sets it and mergeFile
        /// reads it.
        /// </summary>
        static string[] filePath;
        static bool enableWatch = false;


        static void Main(string[] args)
        {
            Console.WriteLine("检测配置文件：" + Environment.CurrentDirectory + Path.DirectorySeparatorChar + configFile);

            // If the file is not in the working directory, look two folders up, with any ".vshost"
            // removed from the name.
            if (!File.Exists(configFile))
                configFile = ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + configFile.Replace(".vshost", "");

            if (!File.Exists(configFile))
            {
                Console.WriteLine("找不到配置文件");
                // Waits for input so the message stays visible before the program exits.
                Console.Read();
                return;
            }
            
            if (getFilePath())
            {
                mergeFile();
                // An "ignoreWatch" argument turns watching off even when the settings enable it;
                // the first merge has already run.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "ignoreWatch")
                    {
                        enableWatch = false;
                        break;
                    }
                }
                if (enableWatch)
                {
                    // The watched folder is basePath under the working directory, the same folder
                    // the merged files are taken from.
                    var watch = new System.IO.FileSystemWatcher(Environment.CurrentDirectory + Path.DirectorySeparatorChar + basePath);
                    watch.Changed += new FileSystemEventHandler(watch_Changed);                    
                    // Blocks the main thread forever, so the process stays alive for the Changed
                    // handler.
                    while (true)
                        watch.WaitForChanged(WatcherChangeTypes.Changed);
                }
            }
        }

        static readonly object mergeLock = new object();

        // One save can raise several Changed events at once on pool threads; merges run one at a
        // time, and one that meets an I/O error (a file still being written) is skipped, as the
        // next event merges again.
        static void watch_Changed(object sender, FileSystemEventArgs e)
        {
            lock (mergeLock)
            {
                try
                {
                    mergeFile();
                }
                catch (IOException ex)
                {
                    Console.WriteLine("合并失败：" + ex.Message);
                }
            }
        }

        private static void mergeFile()
        {
            StringBuilder sb = new StringBuilder();

            // CheckEncoding and minifier are instance methods, so a throwaway instance is needed
            // to call them.
            Program program = new Program();
            String content = "";
            int codePage = 65001;

            foreach (var item in filePath)
            {

                Console.WriteLine("正在处理……" + Path.GetFileName(item));
                content = itemTemplate;
                // The file name is put in before the content, so "$FileName$" text inside a file's
                // content is left as it is.
                content = content.Replace("$FileName$", Path.GetFileName(item));
                content = content.Replace("$Content$", program.CheckEncoding(item, out codePage));
                sb.AppendLine(content);
                Encoding encoding = Encoding.GetEncoding(codePage);
                // Integer division rounds down, so a 1500-byte item is reported as 1 kbyte.
                Console.WriteLine(Path.GetFileName(item) + " 合并完成，共"
                    + encoding.GetByteCount(content) / 1024
                    + "kbyte。自动检测编码为：" + encoding.EncodingName
                    );
            }

            if (enableCompression)
            {
                content = sb.ToString();
                Console.WriteLine("合并完毕，总长度："
                    + textEncoding.GetByteCount(content) / 1024
                    + "kbyte\r\n开始压缩……");

                // Keeps the unminified merge next to the output; "out/app.js" gives
                // "out/app.source.js".
                File.WriteAllText(outputPath.Replace(".js", ".source.js"), content, textEncoding);

                program.minifier(ref content);
                // Carriage returns are stripped, so the minified output uses bare line feeds.
                content = content.Replace("\r", string.Empty);
            }
            else
            {
                content = sb.ToString();
            }
            // Both branches write with the configured encoding, not the encodings detected per
            // file.
            File.WriteAllText(outputPath, content, textEncoding);
            Console.Write("合并成功,共处理文件{0}个", filePath.Length);
        }
        static bool getFilePath()
        {
            XmlDocument xdoc = new XmlDocument();
            // Nodes other than encoding are required, and their flags are read with bool.Parse, so
            // values must be "true" or "false".
            xdoc.Load(configFile);
            if (xdoc.DocumentElement == null)
            {
                Console.WriteLine("配置文件不是正确的xml文档");
                Console.Read();
                return false;
            }

            outputPath = xdoc.SelectSingleNode("root/outputPath").InnerText;
            basePath = xdoc.SelectSingleNode("root/basePath").InnerText;
            itemTemplate = xdoc.SelectSingleNode("root/itemTemplate").InnerText;
            enableCompression = bool.Parse(xdoc.SelectSingleNode("root/enableCompression").InnerText);
            enableWatch = bool.Parse(xdoc.SelectSingleNode("root/enableWatch").InnerText);
            // The encoding node is optional: if it is missing or names an unknown encoding, the
            // empty catch keeps UTF-8.
            try
            {
                string encoding = xdoc.SelectSingleNode("root/encoding").InnerText;
                textEncoding = Encoding.GetEncoding(encoding);
            }
            catch { }
            
            Console.WriteLine("分析配置信息：");
            Console.WriteLine("是否需要压缩：" + enableCompression);
            Console.WriteLine("文件编码：" + textEncoding.EncodingName);
            Console.WriteLine();

            XmlNodeList xmlFileNodes = xdoc.SelectNodes("root/files/file");
            filePath = new string[xmlFileNodes.Count];
            for (int i = 0; i < filePath.Length; i++)
            {

                // Paths from the settings file are joined to basePath with the platform's separator.
                filePath[i] = basePath + Path.DirectorySeparatorChar + xmlFileNodes[i].Attributes["path"].Value;
                // Stops at the first missing file and returns false, so Main merges nothing.
                if (!File.Exists(filePath[i]))
                {
                    Console.WriteLine("文件:" + filePath[i] + "不存在!");
                    Console.Read();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks a decoding from the first four bytes, falling back to a UTF-8 validity scan, then
        /// returns the whole text and the code page used.
        /// </summary>
        private string CheckEncoding(string filepath, out int codepage)
        {
            Encoding e = null;
            using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buff = new byte[4];
                fs.Read(buff, 0, 4);
                // A UTF-8 byte order mark, EF BB BF, selects UTF-8.
                if (buff[0] == 0xEF && buff[1] == 0xBB && buff[2] == 0xBF)
                {
                    e = Encoding.UTF8;
                }
                else if (buff[0] == 0xFF && buff[1] == 0xFE || buff[0] == 0xFE && buff[1] == 0xFF || buff[0] == 0 && buff[1] == 0 && buff[2] == 0xFE && buff[3] == 0xFF || buff[1] == 0 && buff[3] == 0)
                {
                    // All four UTF-16 and UTF-32 patterns, including zeros at bytes 1 and 3, map
                    // to little-endian UTF-16. A file under four bytes leaves zeros in the buffer
                    // and lands here too.
                    e = Encoding.Unicode;
                }
                else
                {
                    // 用最简单的ASCII方式判断
                    e = Encoding.ASCII;
                }

                // The stream is rewound before the UTF-8 scan reads, so the scan sees the first
                // four bytes too.
                if (e.Equals(Encoding.ASCII))
                {
                    bool bisutf8 = true;
                    byte[] filedata;
                    // Only the first 40960 bytes are checked; a multibyte sequence cut off at that
                    // limit still counts as UTF-8.
                    int readcontent = fs.Length > 40960 ? 40960 : (int)fs.Length;
                    int byteNum = 1;
                    filedata = new byte[readcontent];
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Read(filedata, 0, readcontent);

                    //最多读取文件开始40960byte中的内容，如文件进40KB，全部读完，确保判断的准确度，也减少文件读取时间
                    for (int i = 0, il = filedata.Length; i < il; i++)
                    {
                        byte testbyte = filedata[i];
                        //如果为1，则说明此byte为字符的第一个字节
                        if (byteNum == 1)
                        {
                            //utf8是按这种方式标识字符所占字节数的
                            if (testbyte < 0x80)
                                continue;

                            //判定有几个连续的1
                            while (((testbyte = (byte)(testbyte << 1)) & 0x80) == 0x80)
                                byteNum++;
                            //第一bit不能为1，同时如果连续的1大于等于7个或者等于0，则说明不是utf8
                            if (byteNum == 1 || byteNum > 6)
                            {
                                bisutf8 = false;
                                break;
                            }
                        }
                        //多字节中，连续的字节都是以10开头的
                        else if ((testbyte & 0xC0) != 0x80)
                        {
                            bisutf8 = false;
                            break;
                        }
                        //如果是多字节字符，则跳过连续的几个字节继续判定，直到byteNum个数
                        else
                        {
                            byteNum--;
                        }
                    }
                    // Plain ASCII passes the scan and is read as UTF-8; any invalid sequence
                    // selects code page 936.
                    if (bisutf8)
                        e = Encoding.UTF8;
                    else
                        e = Encoding.GetEncoding(936);
                }
                // Rewinds so the reader starts at byte 0. Without this it would resume after the
                // bytes already read.
                fs.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(fs, e))
                {
                    string line;
                    line = sr.ReadToEnd();
                    codepage = e.CodePage;
                    sr.Close();
                    fs.Close();
                    return line;
                }
            }
        }
        /// <summary>
        /// Holds the minifier assembly loaded from the embedded resource, shared by every merge in
        /// the process.
        /// </summary>
        static System.Reflection.Assembly ass;

        /// <summary>
        /// Replaces content with the minified text and prints sizes in the configured encoding
        /// before and after.
        /// </summary>
        private void minifier(ref string content)
        {
            double srcLen = textEncoding.GetByteCount(content);
            Console.WriteLine("原文本长度：{0}k", Math.Round(srcLen / 1024, 2));

            // 获得压缩函数所在的程序集
            // It is loaded on the first merge only and kept for every later one.
            if (ass == null)
            {
                System.IO.Stream fileStream = System.Reflection.Assembly
                .GetExecutingAssembly().GetManifestResourceStream("MergeFile.AjaxMin.dll");
                // Copies the whole resource into memory so the assembly can be loaded from bytes
                // instead of a file on disk.
                Byte[] bytes = new Byte[fileStream.Length];
                fileStream.Read(bytes, 0, (int)fileStream.Length);
                ass = System.Reflection.Assembly.Load(bytes);
            }

            // 实例化压缩参数对象
            Type CSType = ass.GetType("Microsoft.Ajax.Utilities.CodeSettings");
            object CS = ass.CreateInstance("Microsoft.Ajax.Utilities.CodeSettings");
            Type OMType = ass.GetType("Microsoft.Ajax.Utilities.OutputMode");
            object OM = Enum.Parse(OMType, "MultipleLines");
            CSType.GetProperty("OutputMode").SetValue(CS, OM, null);
            CSType.GetProperty("CollapseToLiteral").SetValue(CS, true, null);
            CSType.GetProperty("IndentSize").SetValue(CS, 0, null);
            CSType.GetProperty("PreserveFunctionNames").SetValue(CS, true, null);
            CSType.GetProperty("CombineDuplicateLiterals").SetValue(CS, true, null);
            CSType.GetProperty("EscapeString").SetValue(CS, true, null);

            // 压缩脚本
            object Minifier = ass.CreateInstance("Microsoft.Ajax.Utilities.Minifier");
            Type mType = Minifier.GetType();
            System.Reflection.MethodInfo mi
                = mType.GetMethod("MinifyJavaScript", new Type[] { typeof(string), CSType });
            // If no MinifyJavaScript overload taking a string and the settings type exists,
            // content stays as it was and the ratio prints as 1.
            if (mi != null)
            {
                object o = mi.Invoke(Minifier, new object[] { content, CS });
                content = o.ToString();

            }
            // The ratio is the new size over the old: 10240 bytes cut to 4096 prints 0.4.
            double minLen = textEncoding.GetByteCount(content);
            Console.WriteLine("压缩后的文件：{0}k  压缩比：{1}",
                Math.Round(minLen / 1024, 2), Math.Round(minLen / srcLen, 3));

        }
    }
}
