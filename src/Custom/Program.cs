/*
 * Chooses one of two modes by argument count. With four arguments the process becomes a
 * pipe-driven worker that blocks until its server exits. Otherwise it runs the Windows Forms
 * application and disposes the race data source after the main window closes.
 */
using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Windows.Forms;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using boatrace;
using static Custom.Roslyn;
using WebDriverManager;
using WebDriverManager.DriverConfigs.Impl;
using WebDriverManager.Helpers;

namespace Custom
{
    class Program
    {
        /// <summary>
        /// Formatted from the five numbers on first read and then cached in __GUID, so later reads
        /// return the stored string.
        /// </summary>
        public static string GUID {
            get { if( __GUID == null ) { __GUID = string.Format("{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", 4120710638U, 9562, 18648, 46775, 263439210054064); } return __GUID; }
        }
        private static string __GUID = null;

        /// <summary>
        /// PadLeft to width 4 with '0' turns "1" into "0001".
        /// </summary>
        public static readonly string ApplyCode = "1".PadLeft(4, '0');
        public static readonly bool Warning = false;

        /// <summary>
        /// When the window closed; the kernel's Dispose waits up to it before the process exits.
        /// </summary>
        public static DateTime ExitTime;

        /// <summary>
        /// With the three pipe handles and the ID that Client passes, runs the worker; otherwise
        /// the program.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 4)
            {
                // The handles arrive as strings: args[0] and args[1] open inbound streams, args[2]
                // the outbound one, and args[3] is passed on unchanged.
                var server = Server.GetInstance();
                server.Initialize(new AnonymousPipeClientStream(PipeDirection.In, args[0]),
                                  new AnonymousPipeClientStream(PipeDirection.In, args[1]),
                                  new AnonymousPipeClientStream(PipeDirection.Out, args[2]),
                                  args[3]);
                server.WaitForExit();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            BrivoNia.AuthBDID();
            Form_NoCodeScript.GetInstance();
            レース情報.GetInstance().Start();
            Application.Run(new Form_メイン());
            // Set only after Application.Run returns, once the main form has closed, and before
            // Dispose runs.
            ExitTime = DateTime.Now.AddSeconds(1);
            レース情報.GetInstance().Dispose();
        }
    }
}
