using Microsoft.WindowsAPICodePack.Dialogs;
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
        public static string GUID {
            // Built once on first read and cached in __GUID.
            get { if( __GUID == null ) { __GUID = string.Format("{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", 4120710638U, 9562, 18648, 46775, 263439210054064); } return __GUID; }
        }
        private static string __GUID = null;

        /// <summary>
        /// Always "0001".
        /// </summary>
        public static readonly string ApplyCode = "1".PadLeft(4, '0');
        public static readonly bool Warning = false;
    }
}
