/*
 * Converts strings to and from UTF-8 bytes; a null string gives null, and BytesToString decodes
 * only the first rec bytes.
 */
using System;
using System.Text;

namespace LanmeVel
{
    class BSCon
    {
        public static Byte[] StringToBytes(string v)
        {
            if (v != null)
                return Encoding.UTF8.GetBytes(v);
            return null;
        }
        public static String BytesToString(Byte[] bytes, int rec)
        {
            return Encoding.UTF8.GetString(bytes, 0, rec);
        }

    }

}
