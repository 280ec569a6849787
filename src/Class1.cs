/*
 * Wraps a single ObjectX3 for COM callers. Init, or the first Connect or ConnectMonitor, creates
 * it. The given IP is stored on it before each connection attempt, and the object's boolean result
 * is passed back. Disconnect and TUnlock return false instead of creating the object when it is
 * missing.
 */
#define TRACE

using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DemoVelviVikCTL04_KT02
{
    [ComVisible(true)]

    public class Class1
    { 

        public ObjectX3 obj;
        public void Init()
        {
            obj = new ObjectX3();
        }

        public Boolean Connect(string IP)
        {
            if (obj == null)
            {
                obj = new ObjectX3();
            }

            obj.IP = IP;
            if (obj.Connect())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public Boolean ConnectMonitor(string IP)
        {
            if (obj == null)
            {
                obj = new ObjectX3();
            }

            obj.IP = IP;
            if (obj.ConnectMonitor())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public Boolean Disconnect(string IP)
        {
            return obj != null && obj.Velvivik_Disconnect();
        }
        public Boolean TUnlock()
        {
            // Port 0 takes the default branch of Velvivik_Unlock, which opens both sides with a
            // fixed duration byte of 8.
            return obj != null && obj.Velvivik_Unlock(0);
        }


    }
}
