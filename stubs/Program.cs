// The stand-ins' command line: ukey and sm2cert stand in for the USB key and the platform's SM2 certificate,
// serve for the platform's writeSource server.
using System;
using System.IO;
using System.Threading;
using Org.BouncyCastle.Crypto;

namespace Stubs
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "ukey")
            {
                Console.WriteLine(Convert.ToBase64String(UKey.Plug(args[1]).RawData));
                return 0;
            }
            if (args.Length >= 2 && args[0] == "sm2cert")
            {
                AsymmetricKeyParameter privateKey;
                Console.WriteLine(Convert.ToBase64String(Sm2Cert.Make(args[1], out privateKey).GetEncoded()));
                if (args.Length >= 3)
                {
                    File.WriteAllText(args[2], Sm2Cert.ToPkcs8(privateKey));
                }
                return 0;
            }
            if (args.Length >= 2 && args[0] == "serve")
            {
                using (new WriteSourceServer(int.Parse(args[1])))
                {
                    Console.WriteLine("writeSource stand-in listening on http://127.0.0.1:" + args[1] + "/");
                    Thread.Sleep(Timeout.Infinite);
                }
                return 0;
            }
            Console.Error.WriteLine("usage: ukey <subject> | sm2cert <subject> [keyFile] | serve <port>");
            return 1;
        }
    }
}
