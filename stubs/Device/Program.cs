// Stand-in for the Android device: the console start. Usage: Device [--data DIR] [--size WxH], commands on stdin.
using System;
using System.IO;

namespace VelrinixDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = "device-data";
            int width = 1280, height = 800;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--size")
                {
                    string[] wh = args[i + 1].Split('x');
                    width = int.Parse(wh[0]); height = int.Parse(wh[1]);
                }
                else { Console.Error.WriteLine("usage: Device [--data DIR] [--size WxH]"); return 2; }
            }
            Device device = new Device(width, height, Path.GetFullPath(data), Console.Out);
            int code = device.Run(Console.In);
            Environment.Exit(code);    // the app's network threads must not keep the device on
            return code;
        }
    }
}
