/*
 * Keeps one lazily created shared instance holding the pen connection state and a battery-low
 * flag, both plain unchecked read-write values.
 */
using System;
using System.Windows;

using MiviTia.SCommon;

namespace MiviTia.Model
{
    public sealed class Settings
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so the private constructor runs once on
        /// first Instance access.
        /// </summary>
        private static readonly Lazy<Settings> lazy = new Lazy<Settings>(() => new Settings());

        private VELVEROPenStatus _connectionState;
        private Boolean _batLow;

        public static Settings Instance { get { return lazy.Value; } }

        private Settings()
        {
            _connectionState = VELVEROPenStatus.NotExist;
        }

        public VELVEROPenStatus ConnectionState
        {
            get { return _connectionState; }
            set { _connectionState = value; }
        }

        public Boolean BatteryLow
        {
            get { return _batLow; }
            set { _batLow = value; }
        }
    }
}
