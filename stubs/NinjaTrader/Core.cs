// Stand-in for the trading platform's script API (NinjaTrader.Core): only what the project's files
// call. Not the platform; see README.
using System;
using System.ComponentModel;
using System.IO;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        private static SharpDX.DirectWrite.Factory directWriteFactory;
        private static string userDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

        /// <summary>The shared DirectWrite factory; made on first use (DirectWrite needs Windows).</summary>
        public static SharpDX.DirectWrite.Factory DirectWriteFactory
        {
            get { return directWriteFactory ?? (directWriteFactory = new SharpDX.DirectWrite.Factory()); }
        }

        /// <summary>The user's data folder (Documents\NinjaTrader 8); the host may point it elsewhere.</summary>
        public static string UserDataDir
        {
            get { return userDataDir; }
            set { userDataDir = value; }
        }
    }

    /// <summary>Shows enum values in the property grid through the enum's own converter.</summary>
    public class CoreEnumConverter : EnumConverter
    {
        public CoreEnumConverter(Type type) : base(type) { }
    }
}
