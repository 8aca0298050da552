/*
 * Recompresses the images inside a zip-based document package named by the first argument, then
 * copies the updated package to the path in the second argument. With only one argument it just
 * tries to open the file as a zip and prints -11111 if that fails. Otherwise it adds an empty
 * placeholder entry and walks every entry. PNG, JPG and JPEG entries are re-encoded at the quality
 * given in the third argument, and EMF entries become JPEG data. When no image1 media entry
 * exists, XML entries are rewritten through cleanStringEmpty and StateDataSource. Each change is
 * its own BeginUpdate/CommitUpdate pair on the open archive, and temporary images are written to
 * the executable's folder.
 */
using System;
using System.Text;

namespace pptCompress
{
    class Program
    {
        public const int CompressionLevelMin = 0;
        public const int CompressionLevelMax = 9;
        static void Main(string[] args)
        {
            // With no input path, the program exits silently and prints nothing.
            if (args.Length == 0)
            {
                return;
            }
            // A missing input file also ends the run without any message.
            if (!System.IO.File.Exists(args[0]))
            {
                return;
            }
            //快速验证文件格式
            if(args.Length == 1)
            {
                // Opening the archive is the whole check: the empty using block only disposes it,
                // and any exception prints -11111 to standard output.
                try
                {
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(args[0]))
                    {
                    }
                }
                catch (Exception)
                {
                    Console.Write("-11111");
                }
                return;
            }
            //生成一个空txt文件，主要用来刷新zip文件，残留在zip中“[Content_Types]” ，必须要和“content_types”两个文件修改才会生效
            string ap = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Temporary images go beside the running assembly and are named after the input file,
            // e.g. input deck.pptx gives <exe folder>\deck.png.
            string path = System.IO.Path.GetDirectoryName(ap) + "\\";
            string pName = System.IO.Path.GetFileNameWithoutExtension(args[0]);
            // The placeholder file is created relative to the current working directory, not the
            // assembly folder, and is left empty.
            if (!System.IO.File.Exists(pName + ".txt"))
            {
                new System.IO.FileStream(pName + ".txt",System.IO.FileMode.OpenOrCreate).Close();
            }
            //pptx 类型
            string xmlStr;
            string strName;
            string extStr;
            // isPPT becomes true when either a ppt or a word image1 media entry exists, and while
            // it is true XML entries are left untouched.
            bool isPPT = false;
            //设置压缩包图片质量
            uint quality = uint.Parse(args[2]);
            // quality is parsed outside this try, so an exception from that parse is not caught by
            // the handler below.
            try
            {
                
                using (ICSharpCode.SharpZipLib.Zip.ZipFile zFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(args[0]))
                {
                    #region
                    // FindEntry returns -1 when the name is absent, and false makes the lookup
                    // case-sensitive.
                    int a = zFile.FindEntry("ppt/media/image1.png", false);
                    int b = zFile.FindEntry("ppt/media/image1.jpeg", false);
                    int c = zFile.FindEntry("ppt/media/image1.jpg", false);
                    //兼容word生成的图片类型
                    int d = zFile.FindEntry("word/media/image1.png", false);
                    int e = zFile.FindEntry("word/media/image1.jpeg", false);
                    int f = zFile.FindEntry("word/media/image1.jpg", false);
                    if (a != -1 || b != -1 || c != -1
                        || d != -1 || e != -1 || f != -1)
                    {
                        isPPT = true;
                    }
                    // The placeholder is committed before the loop, and its entry is named from
                    // the relative path pName.txt, which the check at the end of the loop compares
                    // against.
                    zFile.BeginUpdate();
                    //必须添加，否则处理后生成的文件无法使用
                    zFile.Add(pName + ".txt");
                    zFile.CommitUpdate();
                    foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry item in zFile)
                    {
                        strName = item.Name;
                        // [Content_Types].xml is always kept unchanged, even when XML cleaning is
                        // active.
                        if (strName == "[Content_Types].xml")
                        {
                            continue;
                        }
                        // GetExtension keeps the dot and the original case, so upper-case names
                        // such as .PNG or .JPG fall through to the else branch.
                        extStr = System.IO.Path.GetExtension(strName);
                        ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zFile.GetEntry(strName);
                        if (entry != null)
                        {
                            if (extStr == ".png")
                            {
                                using (System.IO.Stream fileStream = zFile.GetInputStream(entry))
                                {
                                    // PNG data is first decoded and saved to a file with
                                    // System.Drawing, and ImageMagick then reads that file instead
                                    // of the zip stream.
                                    System.Drawing.Image r = System.Drawing.Image.FromStream(fileStream);
                                    r.Save(path + pName + ".png");
                                    ImageMagick.MagickImage img = new ImageMagick.MagickImage(path + pName + ".png");
                                    img.Quality = quality;
                                    img.Strip();
                                    // Strip drops profiles and comments, and Png8 writes an 8-bit
                                    // palette PNG over the temporary file before that file
                                    // replaces the entry under the same name.
                                    img.Write(path + pName + ".png", ImageMagick.MagickFormat.Png8);
                                    img.Dispose();
                                    zFile.BeginUpdate();
                                    // Adding under an existing entry name replaces that entry's
                                    // data when the update is committed.
                                    zFile.Add(path + pName + ".png", strName);
                                    zFile.CommitUpdate();
                                    System.IO.File.Delete(path + pName + ".png");
                                }
                            }
                            else if(extStr == ".jpg")
                            {
                                using (System.IO.Stream fileStream = zFile.GetInputStream(entry))
                                {
                                    // JPG entries go straight from the zip stream into
                                    // ImageMagick, with the third argument used as JPEG quality,
                                    // e.g. 60.
                                    ImageMagick.MagickImage img = new ImageMagick.MagickImage(fileStream);
                                    img.Quality = quality;
                                    img.Strip();
                                    img.Write(path + pName + ".jpg", ImageMagick.MagickFormat.Jpg);
                                    img.Dispose();
                                    zFile.BeginUpdate();
                                    zFile.Add(path + pName + ".jpg", strName);
                                    zFile.CommitUpdate();
                                    System.IO.File.Delete(path + pName + ".jpg");
                                }
                            }
                            else if (extStr == ".jpeg")
                            {
                                using (System.IO.Stream fileStream = zFile.GetInputStream(entry))
                                {
                                    ImageMagick.MagickImage img = new ImageMagick.MagickImage(fileStream);
                                    img.Quality = quality;
                                    img.Strip();
                                    img.Write(path + pName + ".jpeg", ImageMagick.MagickFormat.Jpeg);
                                    img.Dispose();
                                    zFile.BeginUpdate();
                                    zFile.Add(path + pName + ".jpeg", strName);
                                    zFile.CommitUpdate();
                                    System.IO.File.Delete(path + pName + ".jpeg");
                                }
                            }
                            else if (extStr == ".emf")
                            {
                                using (System.IO.Stream fileStream = zFile.GetInputStream(entry))
                                {
                                    ImageMagick.MagickImage img = new ImageMagick.MagickImage(fileStream);
                                    // EMF is converted without setting a quality and written as
                                    // JPEG data, but the entry keeps its .emf name, so only the
                                    // bytes change format.
                                    img.Write(path + pName + ".jpg", ImageMagick.MagickFormat.Jpg);
                                    img.Dispose();
                                    zFile.BeginUpdate();
                                    // Unlike the other branches, the old entry is deleted
                                    // explicitly before the new data is added in the same update.
                                    zFile.Delete(strName);
                                    zFile.Add(path + pName + ".jpg", strName);
                                    zFile.CommitUpdate();
                                    System.IO.File.Delete(path + pName + ".jpg");
                                }
                            }
                            else
                            {
                                if (!isPPT)
                                {
                                    //无图文件
                                    if (extStr == ".xml" || extStr == ".XML")
                                    {
                                        // The StreamReader itself is not disposed; the using block
                                        // closes the underlying entry stream.
                                        using (System.IO.Stream fileStream = zFile.GetInputStream(entry))
                                        {
                                            xmlStr = new System.IO.StreamReader(fileStream).ReadToEnd();
                                        }
                                        // Empty XML entries are skipped, and the others are
                                        // replaced by the output of cleanStringEmpty, supplied to
                                        // the zip from memory.
                                        if (string.Empty != xmlStr)
                                        {
                                            zFile.BeginUpdate();
                                            //赚取的内存较大
                                            zFile.Add(new StateDataSource(cleanStringEmpty(xmlStr)), strName);
                                            zFile.CommitUpdate();
                                        }
                                    }
                                }
                            }
                            // When the loop reaches the placeholder entry added before it, that
                            // entry is deleted from the archive again.
                            if (strName == pName + ".txt")
                            {
                                zFile.BeginUpdate();
                                zFile.Delete(strName);
                                zFile.CommitUpdate();
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception)
            {
                // Any exception stops the remaining entries and prints -122222, yet the copy below
                // still runs with whatever updates were already committed.
                Console.Write("-122222");
            }
            //使之兼容
            System.IO.File.Copy(args[0], args[1], true);
            //删除刷新文件
            if (System.IO.File.Exists(pName + ".txt"))
            {
                // The placeholder file in the working directory is removed after the copy.
                System.IO.File.Delete(pName + ".txt");
            }
        }
        /// <summary>
        /// Splits the text on every &lt;/p&gt;&lt;p&gt; boundary, drops empty pieces, trims each
        /// piece and joins them with nothing between, so the boundaries vanish. Example:
        /// "&lt;p&gt;a &lt;/p&gt;&lt;p&gt; b&lt;/p&gt;" gives "&lt;p&gt;a " and " b&lt;/p&gt;", and
        /// the result is "&lt;p&gt;ab&lt;/p&gt;". Null or empty input returns null, and input made
        /// only of boundaries returns an empty string.
        /// </summary>
        static string cleanStringEmpty(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                StringBuilder sb = new StringBuilder();
                string[] strs = str.Split(new string[] { "</p><p>" }, StringSplitOptions.RemoveEmptyEntries);
                for (int v = 0; v < strs.Length; v++)
                {
                    sb.Append(strs[v].Trim());
                }
                return sb.ToString();
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Feeds a string to SharpZipLib as an entry source: GetSource builds a new MemoryStream of
        /// the UTF-8 bytes on each call, or returns null when the string is null.
        /// </summary>
        class StateDataSource : ICSharpCode.SharpZipLib.Zip.IStaticDataSource
        {
            //输入内容
            private string source;
            /// <summary>
            /// 构造函数
            /// </summary>
            public StateDataSource(string source)
            {
                this.source = source;
            }
            /// <summary>
            /// 获取流
            /// </summary>
            /// <returns></returns>
            public System.IO.Stream GetSource()
            {
                return source == null ? null : new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(source));
            }
        }
    }
}
