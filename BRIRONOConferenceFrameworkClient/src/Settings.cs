/*
 * Holds the client's preferences as an observable object whose setters raise change notifications,
 * and persists them as indented JSON in a folder under the user's roaming application data. Load
 * reads that file back and falls back to defaults when it is absent or cannot be parsed. Save
 * writes a temp file, flushes it to disk, checks it and then replaces the real file. The saved
 * user name and password share one encrypted property, split on a newline by two derived
 * properties. Three setters save immediately; the rest wait for an explicit Save.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Text;
    using global::GalaSoft.MvvmLight;

    using JsonConvert = Newtonsoft.Json.JsonConvert;
    using JsonConverterAttrib = Newtonsoft.Json.JsonConverterAttribute;
    using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
    using JsonPropAttrib = Newtonsoft.Json.JsonPropertyAttribute;
    using JsonSerializer = Newtonsoft.Json.JsonSerializer;
    using JsonTextReader = Newtonsoft.Json.JsonTextReader;
    using JsonTextWriter = Newtonsoft.Json.JsonTextWriter;
    using JToken = Newtonsoft.Json.Linq.JToken;
    using JObject = Newtonsoft.Json.Linq.JObject;

    using JsonConvCryptConv = Framework.ClientCommLib.JsonConverters.CryptConverter;
    using LicensingSsoCrypto = KioWare.Licensing.LicenseServerLib;

    [SuppressMessage( "Style", "IDE0060:Remove unused parameter", Justification = "Used by Json.NET " )]
    public class Settings : ObservableObject
    {
        [JsonIgnoreAttrib]
        public int _version => __version;

        /// <summary>
        /// A private field carries the JSON value so Json.NET can read it back while the public
        /// view stays read-only; Order -900 places it first in the file.
        /// </summary>
        [JsonPropAttrib( "_version", Order = -900 )]
        private int __version = 1;

        /// <summary>
        /// Field initializers act as defaults, because Json.NET builds a new instance and
        /// overwrites only the properties found in the file.
        /// </summary>
        private string _kioCallUrl = "wss://app.videocall.example:1443/ws";

        public string KioCallUrl
        {
            get => _kioCallUrl;
            // ObservableObject.Set assigns the value and raises PropertyChanged only when the new
            // value differs from the old one.
            set => base.Set( ref _kioCallUrl, value );
        }

        private bool _saveAuth = true;

        public bool SaveAuth
        {
            get => _saveAuth;
            set => base.Set( ref _saveAuth, value );
        }

        private bool _autoReconnect = true;

        public bool AutoReconnect
        {
            get => _autoReconnect;
            set => base.Set( ref _autoReconnect, value );
        }

        private bool _showStats;

        public bool ShowStats
        {
            get => _showStats;
            set => base.Set( ref _showStats, value);
        }

        private string _lastAuth;

        /// <summary>
        /// Serialized through CryptConverter, so the file holds an encrypted string instead of the
        /// plain user and password text.
        /// </summary>
        [JsonConverterAttrib( typeof( JsonConvCryptConv ) )]
        public string LastAuth
        {
            get => _lastAuth;
            set
            {
                base.Set( ref _lastAuth, value );
                // Both derived properties are computed from this string, so they are notified too.
                RaisePropertyChanged( nameof( LastAuthUser ) );
                RaisePropertyChanged( nameof( LastAuthPass ) );
            }
        }

        [JsonIgnoreAttrib]
        public string LastAuthUser
        {
            get
            {
                if( LastAuth == null )
                    return string.Empty;
                // Stored as user, newline, password; e.g. "ann\nsecret" gives user "ann" and
                // password "secret".
                var cVals = LastAuth.Split( '\n' );
                if( cVals.Length == 0 )
                    return string.Empty;
                return cVals[ 0 ];
            }
            set
            {
                // Rebuilds the pair while keeping the current password; with LastAuth null the
                // password reads as empty, so setting "ann" stores "ann\n".
                LastAuth = string.Format( "{0}\n{1}", value, LastAuthPass );
                RaisePropertyChanged( nameof( LastAuthUser ) );
                RaisePropertyChanged( nameof( LastAuth ) );
            }
        }

        [JsonIgnoreAttrib]
        public string LastAuthPass
        {
            get
            {
                if( LastAuth == null )
                    return string.Empty;
                var cVals = LastAuth.Split( '\n' );
                // A string with no newline yields one element, so the password reads as empty.
                if( cVals.Length <= 1 )
                    return string.Empty;
                return cVals[ 1 ];
            }
            set
            {
                // A password containing a newline is split again on read, and only the text before
                // that newline comes back.
                LastAuth = string.Format( "{0}\n{1}", LastAuthUser, value );
                RaisePropertyChanged( nameof( LastAuthPass ) );
                RaisePropertyChanged( nameof( LastAuth ) );
            }
        }

        private string _lastSelectedCamera;

        /// <summary>
        /// This and LastSelectedVideoDevice are internal read-only views of history recorded by the
        /// SelectedVideoDevice setter. Their backing fields have no JSON attribute, so they are not
        /// saved.
        /// </summary>
        internal string LastSelectedCamera => _lastSelectedCamera;

        private string _lastSelectedVideoDevice;

        internal string LastSelectedVideoDevice => _lastSelectedVideoDevice;

        private string _selectedVideoDevice;

        public string SelectedVideoDevice
        {
            get => _selectedVideoDevice;
            set
            {
                // Records the outgoing device before replacing it, unless it is the none choice
                // (compared case-insensitively). Monitor choices count as a last video device but
                // not as a last camera. E.g. switching from a webcam to all monitors records the
                // webcam in both fields; switching back records all monitors only as the last
                // video device.
                if( string.Compare( _selectedVideoDevice, BrironoCFApi.VIDDEVICE_NONE, true ) != 0 )
                {
                    _lastSelectedVideoDevice = _selectedVideoDevice;
                    if( string.Compare( _selectedVideoDevice, BrironoCFApi.VIDDEVICE_PRIMARY_MONITOR, true ) != 0 &&
                        string.Compare( _selectedVideoDevice, BrironoCFApi.VIDDEVICE_ALL_MONITORS, true ) != 0
                    )
                        _lastSelectedCamera = _selectedVideoDevice;
                }
                base.Set( ref _selectedVideoDevice, value );
            }
        }

        private string _selectedSpeakerDevice;

        public string SelectedSpeakerDevice
        {
            get => _selectedSpeakerDevice;
            set => base.Set( ref _selectedSpeakerDevice, value );
        }

        private string _selectedMicDevice;

        public string SelectedMicDevice
        {
            get => _selectedMicDevice;
            set => base.Set( ref _selectedMicDevice, value );
        }

        private bool _isQueueCall;

        public bool IsQueueCall
        {
            get => _isQueueCall;
            set
            {
                base.Set( ref _isQueueCall, value );
                // Writes the file on every set, so this setter can throw. Json.NET also calls it
                // when Load or GetDeepCopy deserializes, so those paths write the file as well.
                Save();
            }
        }

        /// <summary>
        /// Used whenever the saved file has no value for this property.
        /// </summary>
        private AgoraAPI.VideoProfileType _agoraVideoProfile = AgoraAPI.VideoProfileType.VIDEO_PROFILE_360P;

        public AgoraAPI.VideoProfileType AgoraVideoProfile
        {
            get => _agoraVideoProfile;
            set
            {
                base.Set( ref _agoraVideoProfile, value );
                Save();
            }
        }

        private bool _swapVideoProfileWH;

        public bool SwapVideoProfileWH
        {
            get => _swapVideoProfileWH;
            set
            {
                base.Set( ref _swapVideoProfileWH, value );
                Save();
            }
        }

        //-----------------
        // ReadSettingsToJObject
        //-----------------
        public static JObject ReadSettingsToJObject( string filePath )
        {
            // Note stream and reader/writer disposes will also close(flush()) whether an Exception is thrown or not
            using( var stm = new FileStream( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ) )
            using( var stmRdr = new StreamReader( stm, Encoding.UTF8 ) )
            using( var jsonRdr = new JsonTextReader( stmRdr ) )
                return JToken.ReadFrom( jsonRdr ) as JObject;
        }

        //---------
        // Load
        //---------
        public static Settings Load()
        {
            Settings retVal;

            try
            {
                // GetSettingsDir ends with a backslash, so the file name is appended directly.
                var sPath =
                    GetSettingsDir() + "BRIRONO_CF_App.json";

                // With no file yet, defaults are returned and nothing is written.
                if( File.Exists( sPath ) == false )
                    return new Settings();

                // The as cast yields null when the JSON root is not an object; the resulting
                // exception is caught below like any parse error.
                retVal = ReadSettingsToJObject(sPath)
                    .ToObject<Settings>( JsonSerializer.CreateDefault() );
            }
            catch( Exception )
            {
                // Any failure, such as an unreadable or corrupt file, silently gives defaults; the
                // bad file stays on disk until the next Save replaces it.
                retVal = new Settings();
            }

            return retVal;
        }

        //--------------
        // GetDeepCopy
        //--------------
        public Settings GetDeepCopy()
        {
            // Copies by a JSON round trip, so only serialized members survive: the camera and
            // video device history is lost, and LastAuth is encrypted and decrypted on the way.
            var sVal = Newtonsoft.Json.JsonConvert.SerializeObject( this );
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Settings>( sVal );
        }

        //---------
        // Save
        //---------
        public void Save()
        {
            string sDir = GetSettingsDir();

            // Create the directory and a new JSON file if it doesn't exist
            if( !Directory.Exists( sDir ) )
                Directory.CreateDirectory( sDir );

            // Writing to a temp name first leaves the previous settings file in place if the write
            // fails.
            string sTempPath = sDir + "BRIRONO_CF_App.json.temp";

            // Write the JSON file out
            using( var stm = new FileStream( sTempPath, FileMode.Create, FileAccess.Write ) )
            using( var stmWrt = new StreamWriter( stm, Encoding.UTF8, 4096 ) )
            using( var jsonWrt = new JsonTextWriter( stmWrt ) )
            {
                jsonWrt.Formatting = Newtonsoft.Json.Formatting.Indented;
                JsonSerializer.CreateDefault().Serialize( jsonWrt, this, typeof( Settings ) );
                // Flushes each layer in turn; Flush(true) also asks the OS to write its buffers to
                // disk before the file is checked and moved.
                jsonWrt.Flush();
                stmWrt.Flush();
                stm.Flush( true );
            }

            // Fails when the temp file is missing, shorter than 2 bytes or starts with a zero
            // byte, or when the move throws.
            if( VerifyMoveJsonFile( sTempPath, sDir + "BRIRONO_CF_App.json" ) == false )
                throw new Exception( "Could not save: Temp settings file was corrupted" );
        }

        //-------------------
        // GetSettingsDir
        //-------------------
        private static string GetSettingsDir()
        {
            // Roaming AppData plus a fixed folder name, ending in a backslash so callers can
            // append file names.
            return Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ) +
                "\\BRIRONO_CF_App\\";
        }

        //-----------------------
        // VerifyMoveJsonFile
        //-----------------------
        private static bool VerifyMoveJsonFile( string from, string to )
        {
            try
            {
                if( File.Exists( from ) == false )
                    return false;
                using( var stm = new FileStream( from, FileMode.Open, FileAccess.Read ) )
                {
                    // Two bytes is the smallest possible JSON object, e.g. "{}".
                    if( stm.Length < 2 )
                        return false;

                    // JSON root object (a dictionary '{' or array '[' struct) should be first

                    if( stm.ReadByte() == 0 )
                        return false;
                }

                // File.Move throws if the target exists, so the old file is deleted first; between
                // these two calls no settings file exists.
                if( File.Exists( to ) )
                    File.Delete( to );
                File.Move( from, to );
            }
            catch( Exception )
            {
                // Any IO error, such as a locked target, reports failure, and the temp file may be
                // left behind.
                return false;
            }

            return true;
        }
    }
}
