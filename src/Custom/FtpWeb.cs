/*
 * Wraps FtpWebRequest for one server. Each operation builds a request for the domain followed by a
 * path, attaches the stored credentials, sets an FTP method and reads the reply. Text replies go
 * through GetResponse, which turns any failure into null, while errors while downloading or while
 * writing upload data propagate. Static helpers turn listing lines that ListDirectoryDetails has
 * split into nine columns into dates and value arrays. Deploy uploads a file and lists the target
 * again, up to three times, until its date columns change.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace Custom
{
    public class FtpWeb
    {
        private string domain;
        private string account;
        private string password;
        public FtpWeb(string domain, string account, string password)
        {
            this.domain = domain;
            this.account = account;
            this.password = password;
        }

        protected FtpWebRequest GetRequest(string path)
        {
            var request = (FtpWebRequest)WebRequest.Create(new Uri(string.Format("{0}{1}", domain, path)));
            request.Credentials = new NetworkCredential(account, password);
            return request;
        }

        protected string GetResponse(FtpWebRequest ftpReq)
        {
            // Any failure, including a server error reply, gives null instead of an exception.
            string result = null;
            try
            {
                using (var response = (FtpWebResponse)ftpReq.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            catch { }
            return result;
        }

        public string Method(string path, string method)
        {
            var ftpReq = GetRequest(path);
            ftpReq.Method = method;
            return GetResponse(ftpReq);
        }
        /// <summary>
        /// Sends PWD with KeepAlive off, so the connection is closed once this reply completes.
        /// </summary>
        public string Disconnect()
        {
            var ftpReq = GetRequest(null);
            ftpReq.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
            ftpReq.KeepAlive = false;
            return GetResponse(ftpReq);
        }
        public string Rename(string path, string newName)
        {
            var ftpReq = GetRequest(path);
            ftpReq.Method = WebRequestMethods.Ftp.Rename;
            // RenameTo takes the new name as sent to the server, not as a full URI.
            ftpReq.RenameTo = newName;
            return GetResponse(ftpReq);
        }

        /// <summary>
        /// Maps the abbreviated month in listing column 5 to its number; the lookup is
        /// case-sensitive, and an unknown name throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, int> months = new Dictionary<string, int>{
            {"Jan",1},{"Feb",2},{"Mar",3},{"Apr",4},{"May",5},{"Jun",6},
            {"Jul",7},{"Aug",8},{"Sep",9},{"Oct",10},{"Nov",11},{"Dec",12} };
        /// <summary>
        /// Column 7 holds either a time, when the year is omitted, or a year. A time is placed in
        /// the current year and moved back one year if that date lies after today, so a December
        /// entry read in March falls in the previous year. A year gives midnight of that day. The
        /// text is parsed with DateTime.Parse in the current culture.
        /// </summary>
        public static DateTime Details2DateTime(string[] source)
        {
            DateTime dt;
            if(source[7].Contains(":"))
            {
                dt = DateTime.Parse(DateTime.Today.Year.ToString() + string.Format("/{0}/{1} {2}", months[source[5]], source[6], source[7]));
                if (DateTime.Today < dt.Date)
                    dt = dt.AddYears(-1);
            }
            else
            {
                dt = DateTime.Parse(string.Format("{0}/{1}/{2}", source[7], months[source[5]], source[6]));
            }
            return dt;
        }
        public static object[] Details2Array(string[] source)
        {
            var dst = new object[7];
            // Columns 0 to 4 stay strings; index 5 becomes the parsed date and index 6 the name.
            Array.Copy(source, 0, dst, 0, 5);
            dst[5] = Details2DateTime(source);
            dst[6] = source[8];
            return dst;
        }

        /// <summary>
        /// Peels off eight space-separated columns, with TrimStart collapsing runs of spaces, and
        /// keeps the rest of the line as column 8, so names with spaces stay whole. A line with
        /// fewer than eight spaces makes IndexOf return -1, and Substring then throws.
        /// </summary>
        public List<string[]> ListDirectoryDetails(string path)
        {
            var array = new List<string[]>();
            var source = Method(path, WebRequestMethods.Ftp.ListDirectoryDetails);
            string line;
            using (StringReader reader = new StringReader(source))
            {
                while((line = reader.ReadLine()) != null)
                {
                    var split = new string[9];
                    for(int i=0;i<8;++i)
                    {
                        int p = line.IndexOf(' ');
                        split[i] = line.Substring(0, p);
                        line = line.Substring(p).TrimStart();
                    }
                    split[8] = line;
                    array.Add(split);
                }
            }
            return array;
        }
        /// <summary>
        /// Copies the reply in 1 KB chunks into the caller's stream and leaves that stream open.
        /// The append flag matters only to the file overload.
        /// </summary>
        public void Download(string path, Stream stream, bool append = true)
        {
            var ftpReq = GetRequest(path);
            ftpReq.Method = WebRequestMethods.Ftp.DownloadFile;
            using (var ftpRes = (FtpWebResponse)ftpReq.GetResponse())
            {
                var buffer = new byte[1024];
                using (var baseStream = ftpRes.GetResponseStream())
                {
                    while (true)
                    {
                        int readlen = baseStream.Read(buffer, 0, buffer.Length);
                        if (readlen == 0) break;
                        stream.Write(buffer, 0, readlen);
                    }
                }
            }
        }
        public void Download(string path, string filepath, bool append = true)
        {
            // A null target saves under the remote file name, relative to the current directory;
            // with append on, the bytes are added to the end of an existing file.
            if(filepath==null) filepath = Path.GetFileName(path);
            AppUtil.CreateDirectoryRetroactively(Path.GetDirectoryName(filepath));
            using (var fileStream = new FileStream(filepath, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                Download(path, fileStream, append);
            }
        }
        public byte[] Download(string path, bool append = true)
        {
            using (var mStream = new MemoryStream())
            {
                Download(path, mStream, append);
                // The copy leaves the position at the end, so the stream is rewound before all
                // bytes are read out.
                mStream.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[mStream.Length];
                mStream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Sends the source stream from its current position. Disposing the request stream ends the
        /// data transfer before the reply is read.
        /// </summary>
        public string Upload(string path, Stream stream, bool append = false)
        {
            var ftpReq = GetRequest(path);
            ftpReq.Method = append ? WebRequestMethods.Ftp.AppendFile : WebRequestMethods.Ftp.UploadFile;
            var buffer = new byte[1024];
            using (var baseStream = ftpReq.GetRequestStream())
            {
                while(true)
                {
                    int readlen = stream.Read(buffer, 0, buffer.Length);
                    if (readlen == 0) break;
                    baseStream.Write(buffer, 0, readlen);
                }
            }
            return GetResponse(ftpReq);
        }
        public string Upload(string path, string filepath, bool append = false)
        {
            using (var fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                return Upload(path, fileStream, append);
            }
        }
        public string Upload(string path, byte[] content, bool append = false)
        {
            using (var mStream = new MemoryStream(content))
            {
                return Upload(path, mStream, append);
            }
        }

        /// <summary>
        /// Lists the target before and after each upload, splitting the listing on single spaces
        /// with empty tokens dropped. For one file, tokens 5 to 7 are month, day and time-or-year.
        /// The loop stops once the new listing has nine or more tokens and either the old one had
        /// fewer, as when the file did not exist, or a date token changed, as when "10:00" becomes
        /// "10:02".
        /// </summary>
        public string Deploy(string path, string filepath)
        {
            var dir = new List<string>();
            var list = Method(path, WebRequestMethods.Ftp.ListDirectoryDetails);
            if (!string.IsNullOrEmpty(list))
                foreach (string s in list.Split(' '))
                    if (!string.IsNullOrEmpty(s))
                        dir.Add(s.Trim());

            // アップロード
            string rc = null;
            // At most three uploads are tried; the reply from the last one is returned even if no
            // change was seen.
            for (int i = 0; i < 3; ++i)
            {
                rc = Upload(path, filepath, false);

                // 最終更新の比較
                var new_dir = new List<string>();
                list = Method(path, WebRequestMethods.Ftp.ListDirectoryDetails);
                if (!string.IsNullOrEmpty(list))
                    foreach (string s in list.Split(' '))
                        if (!string.IsNullOrEmpty(s))
                            new_dir.Add(s.Trim());
                if (9 <= new_dir.Count
                    && (
                        dir.Count < 9
                        || dir[5] != new_dir[5]
                        || dir[6] != new_dir[6]
                        || dir[7] != new_dir[7])) break;
            }
            return rc;
        }
    }
}
