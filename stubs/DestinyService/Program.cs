// Stand-in for the instrument's Destiny service: hosts DestinyServiceStandIn until killed.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DestinyService.Contracts;
using Selvera.Destiny.ServiceModel;

namespace DestinyService
{
    static class Program
    {
        /// <summary>
        /// DestinyService.exe &lt;net.tcp URI&gt; &lt;serial&gt; &lt;spectrum file&gt;; the file is one line of 31
        /// comma-separated reflectances in percent.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: DestinyService.exe <net.tcp URI> <serial> <spectrum file>");
                return 2;
            }
            float[] spectrum = File.ReadAllText(args[2]).Split(',')
                .Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();

            var host = new ServiceHost(new DestinyServiceStandIn(args[1], spectrum));
            host.AddServiceEndpoint(typeof(IDestinyServiceEx), DefaultBindings.CreateNetTcpBinding(), args[0]);
            host.Open();
            Console.WriteLine("Destiny service stand-in listening at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
