// Plays the part of the VB6 program that loads ObjectX3: finds the controller, connects, registers
// card 1001, polls the events while the controller presents its cards, unlocks side 1, locks all,
// reads the firmware version, unregisters 1001 and disconnects. Started by stubs/run-example.sh.
using System;
using System.Threading;

namespace DemoVelviVikCTL04_KT02
{
    public class Program
    {
        public static void Main()
        {
            ObjectX3 obj = new ObjectX3();

            string ip = obj.Velvivik_FindDevice();
            Console.WriteLine("Velvivik_FindDevice: " + ip);
            Console.WriteLine("Velvivik_Connect: " + obj.Velvivik_Connect(ip));
            Console.WriteLine("Velvivik_RegisterCard 1001: " + obj.Velvivik_RegisterCard("1001"));

            Thread.Sleep(8000);
            Print("Velvivik_GetVerificationData", obj.Velvivik_GetVerificationData());
            Print("Velvivik_GetIdentificationData", obj.Velvivik_GetIdentificationData());
            Print("Velvivik_GetRegistrationData", obj.Velvivik_GetRegistrationData());

            Console.WriteLine("Velvivik_Unlock 1: " + obj.Velvivik_Unlock(1));
            Console.WriteLine("Velvivik_Lock 0: " + obj.Velvivik_Lock(0));
            Console.WriteLine("ReadFirmwareVersion: " + obj.ReadFirmwareVersion());
            Console.WriteLine("Velvivik_UnregisterCard 1001: " + obj.Velvivik_UnregisterCard("1001"));
            Console.WriteLine("Velvivik_Disconnect: " + obj.Velvivik_Disconnect());
        }

        private static void Print(string name, string[] items)
        {
            Console.WriteLine(name + ": " + items.Length + " items");
            foreach (string item in items)
            {
                Console.WriteLine("  " + item);
            }
        }
    }
}
