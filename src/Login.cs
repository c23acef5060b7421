/*
 * Supplies the fixed loopback address and port that every server call and the port check connect
 * to.
 */
using System;

namespace LanmeVel
{
    class Login
    {
        public static String GetURL()
        {
            return "127.0.0.1";
        }

        public static Int32 GetPort() 
        {
            return 5555;
        }

    }
}
