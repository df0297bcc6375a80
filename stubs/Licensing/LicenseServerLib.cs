// STAND-IN: the licensing library's string encryption, which can't be had here.
// Only the two members the client calls (CryptConverter, for Settings.LastAuth) exist.
// Its own scheme: AES-128-CBC with an MD5-derived key and a random IV, the plain text
// preceded by a random pad whose length lies between the two numbers given, all as Base64.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRIRONO.KioWare.Licensing
{
    public static class LicenseServerLib
    {
        private static readonly byte[] s_key = MD5.Create().ComputeHash( Encoding.UTF8.GetBytes( "LicenseServerLib stand-in key" ) );
        private static readonly RandomNumberGenerator s_rng = RandomNumberGenerator.Create();

        /// <summary>
        /// Encrypts text to Base64; the pad before it is padMin to padMax random bytes long.
        /// </summary>
        public static string E2sPdMd5B64( string text, int padMin, int padMax )
        {
            byte[] padLen = new byte[ 1 ];
            s_rng.GetBytes( padLen );
            int pad = padMin + padLen[ 0 ] % ( padMax - padMin + 1 );
            byte[] plain = Encoding.UTF8.GetBytes( text ?? string.Empty );
            byte[] data = new byte[ 1 + pad + plain.Length ];
            s_rng.GetBytes( data );
            data[ 0 ] = (byte)pad;
            Buffer.BlockCopy( plain, 0, data, 1 + pad, plain.Length );

            using( var aes = Aes.Create() )
            using( var ms = new MemoryStream() )
            {
                aes.Key = s_key;
                aes.GenerateIV();
                ms.Write( aes.IV, 0, aes.IV.Length );
                using( var enc = aes.CreateEncryptor() )
                {
                    byte[] cipher = enc.TransformFinalBlock( data, 0, data.Length );
                    ms.Write( cipher, 0, cipher.Length );
                }
                return Convert.ToBase64String( ms.ToArray() );
            }
        }

        /// <summary>
        /// Reverses E2sPdMd5B64; null where the text is not one of its results.
        /// </summary>
        public static string D2sPdMd5B64( string text )
        {
            try
            {
                byte[] all = Convert.FromBase64String( text );
                using( var aes = Aes.Create() )
                {
                    aes.Key = s_key;
                    byte[] iv = new byte[ 16 ];
                    Buffer.BlockCopy( all, 0, iv, 0, iv.Length );
                    aes.IV = iv;
                    using( var dec = aes.CreateDecryptor() )
                    {
                        byte[] data = dec.TransformFinalBlock( all, iv.Length, all.Length - iv.Length );
                        int start = 1 + data[ 0 ];
                        return Encoding.UTF8.GetString( data, start, data.Length - start );
                    }
                }
            }
            catch( Exception )
            {
                return null;
            }
        }
    }
}
